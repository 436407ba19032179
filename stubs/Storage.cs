// Stand-in for XNA's Microsoft.Xna.Framework.Storage (the console's storage devices), which MonoGame
// does not have. The one device is a folder: ANNECTO_STORAGE_DIR, or Annecto under the user's local
// data folder; each container is a folder in it holding real files.
using System;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        readonly string m_Root;

        StorageDevice(string root) { m_Root = root; }

        /// <summary>
        /// This is fixed at true here, unlike XNA's StorageDevice.IsConnected, which reports
        /// whether the device is still attached.
        /// </summary>
        public bool IsConnected { get { return true; } }

        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            var root = Environment.GetEnvironmentVariable("ANNECTO_STORAGE_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Annecto");
            var result = new CompletedResult(state, new StorageDevice(root));
            if (callback != null)
                callback(result);
            return result;
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return (StorageDevice)((CompletedResult)result).Value;
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            var path = Path.Combine(m_Root, displayName);
            Directory.CreateDirectory(path);
            var result = new CompletedResult(state, new StorageContainer(path));
            if (callback != null)
                callback(result);
            return result;
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)((CompletedResult)result).Value;
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        readonly string m_Path;

        internal StorageContainer(string path) { m_Path = path; }

        public bool FileExists(string file) { return File.Exists(Path.Combine(m_Path, file)); }

        public Stream OpenFile(string file, FileMode mode) { return File.Open(Path.Combine(m_Path, file), mode); }

        public void Dispose() { }
    }
}
