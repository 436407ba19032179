// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices (the Xbox sign-in service and system Guide),
// which MonoGame does not have. It signs in local players without any account service and writes
// message boxes to the console. Only the members the game calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon { Error, Warning }

    public class GuideAlreadyVisibleException : Exception { }

    public class GamerProfile
    {
        // A blank 64x64 PNG: there is no profile service to give a real picture.
        static readonly byte[] s_BlankPicture = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAJ0lEQVR42u3BAQ0AAADCoPdPbQ43oAAAAAAAAAAAAAAAAAAAAIB3A0BAAAGveg7oAAAAAElFTkSuQmCC");

        public Stream GetGamerPicture() { return new MemoryStream(s_BlankPicture, false); }
    }

    public class Gamer
    {
        public string Gamertag { get; protected set; }

        public static List<SignedInGamer> SignedInGamers { get; } = new List<SignedInGamer>();
    }

    public class SignedInGamer : Gamer
    {
        public PlayerIndex PlayerIndex { get; private set; }

        public SignedInGamer(PlayerIndex index)
        {
            PlayerIndex = index;
            Gamertag = "Player " + ((int)index + 1);
        }

        public GamerProfile GetProfile() { return new GamerProfile(); }
    }

    public static class Guide
    {
        /// <summary>
        /// Signs in the local player on the primary index, and one for each other connected gamepad
        /// below paneCount.
        /// </summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            for (int i = 0; i < paneCount && i < 4; ++i)
            {
                if (i != Annecto.Gameplay.PrimaryPlayerIndex && !GamePad.GetState((PlayerIndex)i).IsConnected)
                    continue;
                if (!Gamer.SignedInGamers.Exists(g => (int)g.PlayerIndex == i))
                    Gamer.SignedInGamers.Add(new SignedInGamer((PlayerIndex)i));
            }
        }

        /// <summary>
        /// Writes the box to the console and completes at once with the focused button.
        /// </summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons,
            int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            Console.WriteLine("[{0}] {1}: {2} ({3})", icon, title, text, string.Join(" / ", buttons));
            var result = new CompletedResult(state, focusButton);
            if (callback != null)
                callback(result);
            return result;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return (int?)((CompletedResult)result).Value;
        }
    }

    /// <summary>
    /// An IAsyncResult for an operation that finished when it began.
    /// </summary>
    public class CompletedResult : IAsyncResult
    {
        public readonly object Value;

        public CompletedResult(object state, object value)
        {
            AsyncState = state;
            Value = value;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
    }
}
