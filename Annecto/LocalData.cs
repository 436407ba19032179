using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Annecto
{
	public class LocalData
	{
		/// <summary>
		/// JustUnlocked is set when an entry is first added, so the game can flag new items.
		/// </summary>
		public class Unlockable
		{
			public string Name;
			public bool JustUnlocked;
		}

		public class HighScoreRecord
		{
			public string Gamertag;
			public int LevelReached;
			public int Score;

			public HighScoreRecord(string gamerTag, int levelReached, int score)
			{
				Gamertag = gamerTag;
				LevelReached = levelReached;
				Score = score;
			}

			// Default constructor required by serialization library
			public HighScoreRecord()
			{
				Gamertag = "DESERIALIZATION ERROR";
				LevelReached = 0;
				Score = 0;
			}
		}

		public class OptionsData
		{
			public float RenderScale;
			public Vector2 RenderOffset;
			public OptionsData()
			{
				RenderScale = 1f;
				RenderOffset = Vector2.Zero;
			}
		}

		public enum TutorialState
		{
			Unset,
			FirstPlay,
			Replay,
			Disabled
		}

		public struct TutorialLesson
		{
			public string Name;
			public TutorialState State;
			public TutorialLesson(string name)
			{
				Name = name;
				State = TutorialState.FirstPlay;
			}
		}

		private const string FILENAME = "Annecto_LocalData.sav";
		/// <summary>
		/// Saves whose version is not in SUPPORTED_VERSIONS are discarded and replaced with
		/// defaults.
		/// </summary>
		private const int CURRENT_VERSION = 8;
		//change me when you change the data format!
		private static readonly int[] SUPPORTED_VERSIONS = { CURRENT_VERSION };

		// Local save data for the game. Useful to create defaults individually so that
		// if new features are added without incrementing versionnumber, this data can be added
		// to existing saves without resetting them all to the default data.
		public int VersionNumber;
		public Unlockable[] KnownSpells;
		public Unlockable[] KnownCurses;
		public HighScoreRecord[] HighScores;
		public OptionsData Options;
		public TutorialLesson[] Lessons;

		private static LocalData s_Data;

		private static bool s_IsLoading = false;

		public static void Load()
		{
			// Cleared only at the end of OnDeviceConnectedLoadData, so it stays true while any
			// device prompt is pending.
			s_IsLoading = true;
			Storage.ConnectAndLoad();
		}


		// Default constructor only sets the version; remaining defaults are filled in by CheckCompatibility
		public LocalData()
		{
			// Fields missing from an older file keep this constructor value through XmlSerializer,
			// and CheckCompatibility then fills in the null collections.
			VersionNumber = CURRENT_VERSION;
		}

		private bool CheckCompatibility(bool showMessageOnError)
		{
			// Returns false without filling defaults. The caller must then build a fresh object.
			if (!SUPPORTED_VERSIONS.Contains(VersionNumber))
			{
				if (showMessageOnError)
				{
					var title = "Compatibility Error!";
					var message = "Your local saved data for Annecto could not be loaded. It appears to be from an older " +
						"version of the game that is no longer supported. Any high scores, options, spellbook entries, or other local data will be reset to the default.";
					var buttons = new string[] { "Our bad" };

					Guide.BeginShowMessageBox(
									title,
									message,
									buttons,
									0,
									MessageBoxIcon.Error,
									r => { Guide.EndShowMessageBox(r); },
									null);
				}
				return false;
			}

			// Current file versions infrequently used.
			// If this changes, file write-back will be implemented by the loader
			VersionNumber = CURRENT_VERSION;

			if (KnownSpells == null)
			{
				KnownSpells = new Unlockable[] { };
			}

			if (KnownCurses == null)
			{
				KnownCurses = new Unlockable[] { };
			}

			if (Options == null)
			{
				Options = new OptionsData();
			}

			if (Lessons == null)
			{
				Lessons = new TutorialLesson[] { 
					new TutorialLesson("Core Gameplay"),
					new TutorialLesson("Spells"),
					new TutorialLesson("Curses")
				};
			}

			if (HighScores == null)
			{
				// Make a whole new high score record but KEEP the new version info
				HighScores = new HighScoreRecord[]
				{
					new HighScoreRecord("RuneRunner", 12, 800000),
					new HighScoreRecord("HexTiler", 10, 400000),
					new HighScoreRecord("StackSage", 11, 200000),
					new HighScoreRecord("ZZ", 11, 100000),
					new HighScoreRecord("GlyphFox", 10, 50000),
					new HighScoreRecord("Pebble", 8, 25000),
					new HighScoreRecord("Moss", 6, 12500),
					new HighScoreRecord("Flint", 4, 6250),
					new HighScoreRecord("XY", 3, 3125),
					new HighScoreRecord("Dusk", 2, 1500)
				};
			}

			return true;
		}

		/// <summary>
		/// The one and only globally available LocalData.
		/// </summary>
		public static LocalData Data { get { return s_Data; } }

		public static bool IsLoading { get { return s_IsLoading; } }

		private static void OnDeviceConnectedLoadData()
		{
			// A missing file and a rejected file both end in a new default object. s_Data is never
			// left null after this point.
			if (Storage.Exists(FILENAME))
			{
				// An unreadable file loads nothing and is replaced like a missing one.
				if (!Storage.Load<LocalData>(ref s_Data, FILENAME))
					s_Data = new LocalData();
			}
			else
			{
				s_Data = new LocalData();
			}

			// Compatibility failures (outdated save file) result in a brand new save file
			if (!s_Data.CheckCompatibility(true))
			{
				s_Data = new LocalData();
				// The message is shown only once: the retry passes false because the new object is
				// already at CURRENT_VERSION.
				s_Data.CheckCompatibility(false);
			}

			// Save to ensure proper version/all saveable fields assigned
			// No-Op if no change
			Save();

			// Specific data initialization
			AnnectoGame.TheGame.Graphics.RenderToPositionOffset = LocalData.Data.Options.RenderOffset;
			AnnectoGame.TheGame.Graphics.RenderToScale = LocalData.Data.Options.RenderScale;

			s_IsLoading = false;
		}

		public static void Save()
		{
			Storage.SaveAsync(s_Data, FILENAME);
		}

		/// <summary>
		/// Returns false if the name is already present. Otherwise it appends a new JustUnlocked
		/// entry and saves. The array is replaced with a copy one longer, so the caller's field
		/// must be passed by ref.
		/// </summary>
		internal static bool FoundUnlockable(ref Unlockable[] array, string name)
		{
			// If this is a duplicate, return false
			if (array.Any(u => u.Name == name))
			{
				return false;
			}

			// Otherwise create a new entry and return true
			var newEntry = new Unlockable() { Name = name, JustUnlocked = true };
			var newArray = new Unlockable[array.Length + 1];
			array.CopyTo(newArray, 0);
			array = newArray;
			array[array.Length - 1] = newEntry;
			Save();

			return true;
		}


		/// <summary>
		/// Class encapsulates platform-specific storage device behavior in a single feature-detected
		/// interface. Currently basically implements Xbox/Windows "complete" storage strategy.
		/// </summary>
		static class Storage
		{
			//-----------------------------------------------------------------
			// Private data
			//-----------------------------------------------------------------
			// Lock object for the storage device. We cannot touch the device while another thread is interacting with it.
			// A persistent lock object is required because we are operating asynchronously and the thread that started the operation
			// is NOT necessarily what will execute the callback. Exposed to the saving background thread as well in order to not
			// interfere with ongoing background loading.
			static object s_DeviceLock = new object();

			// Current session connected storage device
			static StorageDevice s_Device;

			// Unique session identifier
			static Guid s_SessionId = Guid.NewGuid();
			/// <summary>
			/// Holds the 16-byte GUID written when the session connects. Later device choices are
			/// accepted only if they hold the same GUID, so data can't silently move to another
			/// device mid-session.
			/// </summary>
			const string SESSION_ID_FILENAME = "Annecto_Session.sav";

			//-----------------------------------------------------------------
			// Private methods
			//-----------------------------------------------------------------
			// Returns true iff the given storage device has the appropriate session GUID for this Annecto session
			private static bool HasCorrectSessionId(StorageDevice device)
			{
				lock (s_DeviceLock)
				using(var container = OpenContainer(device))
				if (container.FileExists(SESSION_ID_FILENAME))
				{
					using (var stream = container.OpenFile(SESSION_ID_FILENAME, FileMode.Open))
					{
						byte[] buffer = new byte[16];
						int numBytesRead = stream.Read(buffer, 0, buffer.Length);

						// A short or truncated file counts as a mismatch.
						if (numBytesRead == buffer.Length)
						{
							Guid guid = new Guid(buffer);
							if (guid.Equals(s_SessionId))
							{
								return true;
							}
						}
					}
				}

				return false;
			}

			// Puts up a storage device prompt to ensure that a storage device is connected during a required ("pause") state
			private static void HeyBuddyStorageDeviceRequired(Action tryAgain)
			{
				// Null events list intentionally - there are no events that can be triggered in response
				// to asking /you/ to push a darn button.
				try
				{
					var title = "Maybe you didn't get it the first time?";
					var message = "Annecto requires a storage device for your Spellbook, options, and other local data. Please select one!";
					var buttons = new string[] { "OK" };

					Guide.BeginShowMessageBox(
									title,
									message,
									buttons,
									0,
									MessageBoxIcon.Warning,
									msgBoxResult =>
									{
										Guide.EndShowMessageBox(msgBoxResult);
										// Trying again involves hiding this screen and throwing the appropriate dialog again
										Gameplay.UiActions.QFunc(tryAgain);
									},
									null);
				}
				catch (GuideAlreadyVisibleException)
				{
					// If the title safe prompt is already open, then just wait.
					Gameplay.UiActions.QFunc(() => HeyBuddyStorageDeviceRequired(tryAgain));
				}
			}

			private static void HeyBuddyWrongDevice(Action tryAgain)
			{
				try
				{
					var title = "Storage Device Error";
					var message = "Oops! We tried to use a different storage device than the one you started with. "
						+"Your device may have been disconnected. Check that your device is connected and select \"Try Again\", "
						+"or select \"Exit Game\" and restart the game to use a different device.";
					var buttons = new string[] { "Try Again" , "Exit Game" };

					Guide.BeginShowMessageBox(
									title,
									message,
									buttons,
									0,
									MessageBoxIcon.Warning,
									msgBoxResult =>
									{
										int? buttonPressed = Guide.EndShowMessageBox(msgBoxResult);
										// Button index 1 is "Exit Game". Closing the box without a
										// choice counts as Try Again.
										if (buttonPressed.HasValue && buttonPressed.Value == 1)
											AnnectoGame.TheGame.Exit();
										else
											Gameplay.UiActions.QFunc(tryAgain);
									},
									null);
				}
				catch (GuideAlreadyVisibleException)
				{
					// If the title safe prompt is already open, then just wait for now.
					Gameplay.UiActions.QFunc(() => HeyBuddyWrongDevice(tryAgain));
				}
			}

			private static void HeyBuddyConnectAndLoadFailed(Action tryAgain)
			{
				try
				{
					var title = "Storage Device Error";
					var message = "We were unable to connect to your storage device. Please check that your device is connected, and press A to try again.";
					var buttons = new string[] { "Try Again" };

					Guide.BeginShowMessageBox(
									title,
									message,
									buttons,
									0,
									MessageBoxIcon.Error,
									msgBoxResult =>
									{
										Guide.EndShowMessageBox(msgBoxResult);
										Gameplay.UiActions.QFunc(tryAgain);
									},
									null);
				}
				catch (GuideAlreadyVisibleException)
				{
					// If the title safe prompt is already open, then just wait.
					Gameplay.UiActions.QFunc(() => HeyBuddyConnectAndLoadFailed(tryAgain));
				}
			}

			//-----------------------------------------------------------------
			// Public methods
			//-----------------------------------------------------------------
			/// <summary>
			/// Tests whether a cached, connected storage device had the right session ID. Pops up dialogs when fails.
			/// </summary>
			/// <returns>True iff an XBox storage device is connected, the session-start file exists, and has the correct session GUID associated with it.</returns>
			public static bool ConfirmDevice(Action onDelayedConnect)
			{
				// Retry path used by the prompts. onDelayedConnect runs only once a device is
				// finally confirmed.
				Action tryAgain = () =>
				{
					if (ConfirmDevice(onDelayedConnect)) // If we successfully connect, pending actions will trigger
					{
						if (onDelayedConnect != null)
							onDelayedConnect();
					}
				};

				// Nothing to worry about - the connected device is confirmed!
				if (IsConnected())
				{
					return true;
				}

				// Otherwise ask the player to select a device
				try
				{
					// Shows the device selector and waits for a result.
					StorageDevice.BeginShowSelector(
						r =>
						{
							var device = StorageDevice.EndShowSelector(r);
							// Did the player actually select a device?
							if (device == null)
							{

								Gameplay.UiActions.QFunc(() => HeyBuddyStorageDeviceRequired(tryAgain));
								return;
							}
							// The player chose a device, so check to see if it's the RIGHT device...
							else if (!HasCorrectSessionId(device))
							{
								Gameplay.UiActions.QFunc(() => HeyBuddyWrongDevice(tryAgain));
								return;
							}
							// It is the correct device, yay!
							else
							{
								lock (s_DeviceLock)
								{
									s_Device = device;
								}
								if (onDelayedConnect != null)
									onDelayedConnect();
							}
						}, null);
				}
				catch (GuideAlreadyVisibleException)
				{
					// If the title safe prompt is already open, then just wait.
					// Seriously, the line of code below is a gem. It takes advantage of this class's static nature to simply
					// call itself in an infinite loop. However, even if the title safe prompt is still open when it gets called again
					// (probably will be), it just triggers a wait/retry again! QFunc is perfect for this!
					Gameplay.UiActions.QFunc(tryAgain);
				}

				return false;
			}

			/// <summary>
			/// Called at application load to trigger the storage device to be found in the background for the rest of the app.
			/// Currently runs the open container operation synchronously but we will likely want to make this more reliable and error tolerant.
			/// </summary>
			public static void ConnectAndLoad()
			{
				try
				{
					// Shows the device selector and waits for a result.
					StorageDevice.BeginShowSelector(r =>
					{
						var device = StorageDevice.EndShowSelector(r);

						// Did the player actually select a device?
						if (device == null)
						{
							// No? Then... Dang, we can't go on then.
							Gameplay.UiActions.QFunc(() => HeyBuddyStorageDeviceRequired(ConnectAndLoad));
							return;
						}
						else
						{
							lock (s_DeviceLock)
							{
								// The device is assigned and the session file written under the
								// lock, so a save thread can't open the container between the two.
								s_Device = device;

								// Create a new session ID file for this hook
								try
								{
									using (var container = OpenContainer())
									using (var stream = container.OpenFile(SESSION_ID_FILENAME, FileMode.Create))
									{
										// A Guid is always 16 bytes, which matches the read buffer
										// in HasCorrectSessionId.
										var byteData = s_SessionId.ToByteArray();
										stream.Write(byteData, 0, byteData.Length);
									}

									// Load now that we have a connected device and valid session ID file
									try
									{
										OnDeviceConnectedLoadData();
									}
									catch (GuideAlreadyVisibleException)
									{
										// If the title safe prompt is already open, then we shouldn't be loading yet...
										Gameplay.UiActions.QFunc(() =>
										{
											// Now the prompts have been exhausted, so really an error has occurred...did the user hit Try Again?
											try
											{
												OnDeviceConnectedLoadData();
											}
											catch (InvalidOperationException)
											{
												HeyBuddyConnectAndLoadFailed(ConnectAndLoad);
											}
										});
									}
								}
								catch (InvalidOperationException)
								{
									HeyBuddyConnectAndLoadFailed(ConnectAndLoad);
								}
							}
						}
					}, null);
				}
				catch (GuideAlreadyVisibleException)
				{
					// If the title safe prompt is already open, then just wait.
					// Seriously, the line of code below is a gem. It takes advantage of this class's static nature to simply
					// call itself in an infinite loop. However, even if the title safe prompt is still open when it gets called again
					// (probably will be), it just triggers a wait/retry again! QFunc is perfect for this!
					Gameplay.UiActions.QFunc(ConnectAndLoad);
				}
			}

			/// <summary>
			/// Whether the device is currently connected.
			/// </summary>
			/// <returns></returns>
			public static bool IsConnected()
			{
				return s_Device != null && s_Device.IsConnected;
			}

			/// <summary>
			/// Whether the application had successfully connected to a proper device at some point this session.
			/// 
			/// If this is true and the device is disconnected, that means that further safety checks are required to ensure that
			/// a different device is connected than was connected previously.
			/// </summary>
			/// <returns></returns>
			public static bool WasConnected()
			{
				return s_Device != null;
			}

			/// <summary>
			/// Asynchronuously save the requested data to the requested file. It is assumed that Annecto was previously (well)
			/// successfully connected to a device and this can't fail. Data must be serializable()
			/// </summary>
			/// <typeparam name="DataType"></typeparam>
			/// <param name="data"></param>
			/// <param name="filename"></param>
			public static void SaveAsync<DataType>(DataType data, string filename)
			{
				// If the device isn't confirmed, the same save is queued to run after
				// reconnection, with the data as it was at this call.
				if (!ConfirmDevice(() => SaveAsync(data, filename)))
					return; // User must interact with required GUI before access is possible

				byte[] rawData = null;
				// Serializing here, on the calling thread, gives the background thread a fixed
				// byte snapshot. Later edits to data don't affect this write.
				XmlSerializer serializer = new XmlSerializer(typeof(DataType));
				using (MemoryStream stream = new MemoryStream())
				{
					serializer.Serialize(stream, data);
					rawData = stream.ToArray();
				}

				// Do saving in a background thread
				System.Threading.Thread t = new System.Threading.Thread(
					delegate()
					{
							// Saves started close together run one at a time in whatever order
							// their threads get the lock, and the last to write wins.
							lock (s_DeviceLock)
							{
								try
								{
									using (var container = OpenContainer())
									using (var stream = container.OpenFile(filename, FileMode.Create))
									{
										stream.Write(rawData, 0, rawData.Length);
									}
								}
								catch (InvalidOperationException)
								{
									// A failed local data save is dropped silently.
								}
							}	
					}
				);
				t.Start();
			}

			/// <summary>
			/// This method is procedurally identical to SaveAsync except its purpose is to load data instead of save it.
			/// An additional boolean check is required, however, to ensure that the selected device is the same device as was used to start
			/// this game instance.
			/// </summary>
			/// <typeparam name="DataType"></typeparam>
			/// <param name="data"></param>
			/// <param name="filename"></param>
			/// <returns></returns>
			public static bool Load<DataType>(ref DataType data, string filename)
			{
				// Fail fast if we never connected to the proper device since connecting
				if(IsConnected())
				{
					bool success = false;

					lock (s_DeviceLock)
					{				
						using(var container = OpenContainer())
						if(container.FileExists(filename))
						{
							using(var stream = container.OpenFile(filename, FileMode.Open))
							{
								XmlSerializer deserializer = new XmlSerializer(typeof(DataType));
								try
								{
									data = (DataType)deserializer.Deserialize(stream);
									success = true;
								}
								catch (InvalidOperationException)
								{
									// A corrupt or truncated file is reported as not loaded.
								}
							}
						}
					}

					return success;
				}

				return false;
			}

			public static bool Exists(string filename)
			{
				// Fail fast if we never connected to the proper device since connecting
				if (IsConnected())
				{
					var result = false;

					lock (s_DeviceLock)
					{
						using(var container = OpenContainer())
						{
							result = container.FileExists(filename);
						}
					}

					return result;
				}

				return false;
			}

			private static StorageContainer OpenContainer()
			{
				return OpenContainer(s_Device);
			}

			private static StorageContainer OpenContainer(StorageDevice device)
			{
				// Blocks the calling thread until the container is open. The caller must dispose
				// the returned container.
				var result = device.BeginOpenContainer("Annecto", null, null);
				// wait for the container to open
				result.AsyncWaitHandle.WaitOne();
				// get the container
				StorageContainer container = device.EndOpenContainer(result);
				// close the wait handle
				result.AsyncWaitHandle.Close();

				return container;
			}
		}

		public class IdleWhileLoading : DaldeDex.Action
		{
			/// <summary>
			/// Returns s_IsLoading, so this action reports true until loading finishes.
			/// </summary>
			public override bool Update(GameTime gameTime)
			{
				return s_IsLoading;
			}

			public override void Init() { }
			public override void ShutDown() { }
			public override bool RequiresSubject { get { return false; } }
			public override string Name { get { return "IdleWhileLoading"; } }
		}
	}
}
