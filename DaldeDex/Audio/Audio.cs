using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using System;
using System.Collections.Generic;


namespace DaldeDex.Audio
{
	/// <summary>
	/// Owns music playback through MediaPlayer and sound effects loaded from the game's content.
	/// Update must be called once per frame to drive fades and sound limits.
	/// </summary>
	public class Audio
	{
    #region Members

    public const float DEFAULT_BGM_VOLUME = 0.7f;
    public const float DEFAULT_SFX_VOLUME = 0.2f;
    public const float DEFAULT_SFX_MASTER_VOLUME = 0.7f;
    public const float DEFAULT_BGM_FADE_RATE = 1.0f;
    /// <summary>
    /// How many sound instances can live at the same time
    /// </summary>
    public const int NUM_CONCURRENT_SOUND_INSTANCES = 256;

    #region BGM Members
    float m_MusicVolume;
    float m_SoundEffectVolume;
    float m_FadeRate;
    bool m_IsRepeating;
    string m_QueuedSong;
    float m_ReturnToVolume;
    float m_LastTime;
    Microsoft.Xna.Framework.Content.ContentManager m_Content;
    List<string> m_Playlist;
    Dictionary<string, Song> m_AllSongs;
    Dictionary<string, Sound> m_AllSounds;
    delegate void UpdateDelegate(GameTime gt);
    UpdateDelegate m_UpdateFunc;
    int m_CurrSongIndex;
    bool m_PlaylistEnabled;
    #endregion

    /// <summary>
    /// Sound is a struct, so changing a copy read from the dictionary has no effect until it is
    /// written back.
    /// </summary>
    struct Sound
    {
        public string name;
        public float volume;
        public SoundEffect soundEffect;
        // Normally 0. If more than zero, describes the minimum length of time between
        // plays of this sound.
        public TimeSpan minInterval;

        public Sound(string soundName, float soundVolume, SoundEffect effect)
        {
            this.name = soundName;
            this.volume = soundVolume;
            this.soundEffect = effect;
            this.minInterval = new TimeSpan(0);
        }
    }

    /// <summary>
    /// Limit data for each limited sound played recently.
    /// </summary>
    Dictionary<string, LimitedSound> m_PlayingLimitedSounds;

    /// <summary>
    /// A class, unlike Sound, so an update made through a dictionary value is kept without writing
    /// it back.
    /// </summary>
    class LimitedSound
    {
        public readonly TimeSpan minInterval;
        public readonly TimeSpan duration;
        /// <summary>
        /// Null until the first play; from then on it counts time since that play.
        /// </summary>
        public TimeSpan? sinceLastPlay;
        public LimitedSound(TimeSpan lim, TimeSpan dur)
        {
            this.minInterval = lim;
            this.duration = dur;
            this.sinceLastPlay = null;
        }
    }
    /// <summary>
    /// Names played through PlaySoundOnceThisFrame; cleared at the start of every Update.
    /// </summary>
    List<string> m_SoundsPlayedThisFrame;
    #endregion

    #region Properties

    #region BGM Properties

    public float MasterMusicVolume
    {
      get
      {
        return m_MusicVolume;
      }
      set
      {
        //Make sure the volume is within 0.0f and 1.0f
        m_MusicVolume = MathHelper.Clamp(value, 0.0f, 1.0f);
        Microsoft.Xna.Framework.Media.MediaPlayer.Volume = m_MusicVolume;
      }
    }

    public float MasterSoundVolume
    {
      get
      {
        return m_SoundEffectVolume;
      }
      set
      {
        //Make sure the volume is within 0.0f and 1.0f
        m_SoundEffectVolume = MathHelper.Clamp(value, 0.0f, 1.0f);
        // This also scales every sound's own volume: 0.7 master with a 0.2 sound gives about 0.14.
        Microsoft.Xna.Framework.Audio.SoundEffect.MasterVolume = m_SoundEffectVolume;
      }
    }

    public float FadeRate
    {
      get
      {
        return m_FadeRate;
      }
      set
      {
        m_FadeRate = value;
      }
    }

    public bool IsRepeating
    {
      get
      {
        return m_IsRepeating;
      }
      set
      {
        m_IsRepeating = value;
        Microsoft.Xna.Framework.Media.MediaPlayer.IsRepeating = m_IsRepeating;
      }
    }
    #endregion

    #endregion

    #region Constructors

    public Audio(Microsoft.Xna.Framework.Game game)
    {
      //Initialize all member variables
      m_MusicVolume = DEFAULT_BGM_VOLUME;
      m_SoundEffectVolume = DEFAULT_SFX_MASTER_VOLUME;
      m_FadeRate = DEFAULT_BGM_FADE_RATE;
      // Single songs repeat by default; starting the playlist turns this off.
      m_IsRepeating = true;
      m_QueuedSong = null;
      m_ReturnToVolume = 0.0f;
      m_LastTime = 0.0f;
      m_Content = game.Content;
      m_Playlist = new List<string>();
      m_SoundsPlayedThisFrame = new List<string>();
      m_AllSongs = new Dictionary<string, Song>();
      m_AllSounds = new Dictionary<string, Sound>();
      m_PlayingLimitedSounds = new Dictionary<string, LimitedSound>();
      m_UpdateFunc = this.UpdateNop;
      // Advanced before each play, so the first song played is the first one added.
      m_CurrSongIndex = -1;
      m_PlaylistEnabled = false;
      
      //Initilaze the media player
      MediaPlayer.Stop();
      MediaPlayer.IsMuted = false;
      MediaPlayer.IsRepeating = m_IsRepeating;
      MediaPlayer.IsShuffled = false;
      MediaPlayer.Volume = DEFAULT_BGM_VOLUME;
      // A stop event moves the playlist on while it is enabled, including stops made by the
      // fade-outs.
      MediaPlayer.MediaStateChanged += new EventHandler<EventArgs>(MediaEventHandler);

      //Initialize the sound effect player
      SoundEffect.MasterVolume = DEFAULT_SFX_MASTER_VOLUME;
    }
    #endregion

    #region Public Methods
        
    public void LoadSong(string songName)
    {
        var song = m_Content.Load<Song>(songName);
        // Loading the same name twice throws, because Add rejects duplicate keys.
        m_AllSongs.Add(songName, song);
    }

    public void LoadSongs(IEnumerable<string> songList)
    {
        foreach (string song in songList)
            LoadSong(song);
    }

    public void LoadSound(string soundName)
    {
        var sound = m_Content.Load<SoundEffect>(soundName);
        var newSound = new Sound(soundName, DEFAULT_SFX_VOLUME, sound);
        m_AllSounds.Add(soundName, newSound);
    }

    public void LoadSounds(IEnumerable<string> soundList)
    {
        foreach (string sound in soundList)
            LoadSound(sound);
    }

    /// <summary>
    /// BGM playlist
    /// </summary>
    public void AddSongToPlayList(string songName)
    {
        // Only the name is stored; the song must be loaded before the playlist reaches it.
        m_Playlist.Add(songName);
    }

    /// <summary>
    /// Starts playing back the playlist.
    /// </summary>
    public void PlaybackPlaylist()
    {
      // Calling this a second time while the playlist is enabled does nothing.
      if (m_PlaylistEnabled == false)
      {
        //You don't want to repeat a single song if you're playing a PlayList. 
        //You want to repeat the PlayList, in case the PlayList is made of a single song
        m_IsRepeating = false;
        MediaPlayer.IsRepeating = m_IsRepeating;
        m_PlaylistEnabled = true;

        //Just because we're playing the Playlist doesn't mean that there is a song playing.
        //If there isn't a song playing, then go ahead and start playing the song we want.
        if (MediaPlayer.State == MediaState.Stopped)
        {
          AdvancePlaylist();
        }
        else
          FadeToStop();
      }
    }

    /// <summary>
    /// Fade can be turned on or off.
    /// </summary>
    public void PlaySong(string songName, bool fadeCurrentSong)
    {
        PlaySongWithFade(songName, fadeCurrentSong);
    }

    /// <summary>
    /// Song plays with a fade
    /// </summary>
    public void PlaySong(string songName)
    {
        PlaySongWithFade(songName, true);
    }

    public void PlaySound(string soundName)
    {
        using (new Profiler.TimedBlock("Audio.PlaySound"))
        {
            // Throws KeyNotFoundException if the sound was never loaded.
            Sound sound = m_AllSounds[soundName];
            // A minimum interval of zero or less means no limit.
            if (sound.minInterval.Ticks < 1)
            {
                // Just play it.
                sound.soundEffect.Play(sound.volume, 0.0f, 0.0f);
            }
            else
            {
                // We want to limit the frequency of this sound.
                LimitedSound limitData;
                if (m_PlayingLimitedSounds.ContainsKey(soundName))
                {
                    // It's one we've limited recently.
                    limitData = m_PlayingLimitedSounds[soundName];
                }
                else
                {
                    // It's one we haven't limited recently.
                    limitData = new LimitedSound(sound.minInterval, sound.soundEffect.Duration);
                    // The entry is removed by Update once the time since the last play exceeds the
                    // sound's duration, so a limit only holds while the last play could still be
                    // heard.
                    m_PlayingLimitedSounds[soundName] = limitData;
                }
                // For example, with a 0.5 s interval, a second request 0.3 s after a play is
                // dropped and one at 0.5 s plays.
                if (limitData.sinceLastPlay == null ||
                    limitData.sinceLastPlay.Value >= sound.minInterval)
                {
                    sound.soundEffect.Play(sound.volume, 0.0f, 0.0f);
                    limitData.sinceLastPlay = new TimeSpan(0);
                }
            }
        }
    }

    /// <summary>
    /// Plays each sound at most once per frame. Note that this is implemented to be per-frame, which is a bad,
    /// inflexible approach; it was designed as a quick fix for common sound-spam issues.
    /// </summary>
    public void PlaySoundOnceThisFrame(string soundName)
    {
        if (!m_SoundsPlayedThisFrame.Contains(soundName))
        {
            PlaySound(soundName);
            m_SoundsPlayedThisFrame.Add(soundName);
        }
    }

    /// <summary>
    /// Set a minimum interval for this sound. Note that the sound will play if
    /// it has finished. There is no need to protect that in the client code.
    /// </summary>
    public void SetSoundLimit(string soundName, TimeSpan desiredMinInterval)
    {
        Sound sound = m_AllSounds[soundName];
        sound.minInterval = desiredMinInterval;
        // The write-back is required because Sound is a copied struct.
        m_AllSounds[soundName] = sound;
    }

    /// <summary>
    /// Set individual sound volume.
    /// </summary>
    public void SetSoundVolume(string soundName, float volume)
    {
        Sound sound = m_AllSounds[soundName];
        sound.volume = MathHelper.Clamp(volume, 0.0f, 1.0f);
        // The write-back is required because Sound is a copied struct.
        m_AllSounds[soundName] = sound;
    }

    public void FadeToStop()
    {
      //Store off the current volume for the media player, fade out downwards, and then 
      //put the volume level back to where it was (m_ReturnToVolume), have no current song (null), 
      //and change the update logic to sit back and wait for further instructions
      // The fade starts from the current volume, which is restored once the song stops.
      StartFade(UpdateFadeOut);
    }

    public void MediaEventHandler(Object s, EventArgs e)
    {
      // This handler runs only after the player itself reports a stop.
      if(MediaPlayer.State == MediaState.Stopped && m_PlaylistEnabled == true)
      {
        AdvancePlaylist();
      }
    }

    public void Update(GameTime gameTime)
    {
        using (Profiler.TimedBlock profBlock = new Profiler.TimedBlock("Audio"))
        {
            // Clear the 'this frame' effect list
            m_SoundsPlayedThisFrame.Clear();

            // Check to see if we need to take any sounds out of the m_PlayingLimitedSounds list.
            List<string> expiredLimits = new List<string>();
            foreach (var kvp in m_PlayingLimitedSounds)
            {
                // Every entry has been played once, since PlaySound sets sinceLastPlay right after
                // adding it, so this cast does not meet a null.
                TimeSpan t = (TimeSpan)kvp.Value.sinceLastPlay;
                t += gameTime.ElapsedGameTime;
                if (t > kvp.Value.duration)
                {
                    expiredLimits.Add(kvp.Key);
                }
                kvp.Value.sinceLastPlay = t;
            }
            // Expired keys are removed after the loop because the dictionary cannot change while
            // it is being enumerated.
            foreach (string key in expiredLimits)
            {
                m_PlayingLimitedSounds.Remove(key);
            }

            m_UpdateFunc(gameTime);
        }
    }
    #endregion

    #region Private Helper Functions
    void PlaySongWithFade(string songName, bool fadeSong)
    {
      // Any direct song request ends the playlist.
      if(m_PlaylistEnabled == true)
      {
        m_PlaylistEnabled = false;
      }
      if (fadeSong)
      {
        //Setting the queue'd song lets the upate function know that it has
        //something to play when the current song has been totaly faded out.
        m_QueuedSong = songName; 

        //Getting here assumes that you've passed in a song that differs from the
        //song that's playing (if a song is playing).  Otherwise, you wouldn't be fading out of the
        //current song to play it again.
        StartFade(UpdateFadeOutAndContinue);
      }
      else
      {
        // Throws KeyNotFoundException if the song was not loaded.
        MediaPlayer.Play(m_AllSongs[songName]);
      }
    }    

    void StartFade(UpdateDelegate fade)
    {
      //We store off the volume the media player was at so that we
      //know where to set it back to after the fade;
      //a fade already under way has stored it before it started
      if (m_UpdateFunc == (UpdateDelegate)UpdateNop)
        m_ReturnToVolume = m_MusicVolume;
      m_UpdateFunc = fade;
    }

    void UpdateNop(GameTime gt)
    {
      // Keeps m_LastTime current while idle, so the first frame of a fade measures one frame, not
      // the whole time since the last fade.
      m_LastTime = (float)gt.TotalGameTime.TotalSeconds;
    }

    void UpdateFadeOutAndContinue(GameTime gt)
    {
      //There's still some time left before the song is muted completely, 
      //so continue to ramp down the volume
      if (m_MusicVolume > 0.0f)
      {
        float currentTime = (float)gt.TotalGameTime.TotalSeconds;
        float deltaTime = currentTime - m_LastTime; //How long was the last frame?
        m_LastTime = currentTime;
        // At the default rate of 1.0, volume falls by 1 per second, so fading from 0.7 takes about
        // 0.7 s.
        m_MusicVolume -= (deltaTime/m_FadeRate); //This rate is tied into the FadeRate
      }
      else //This gets hit on the first frame of when the volume has equaled or madeitbelow 0.0f
      {
        // On reaching zero, the queued song starts without a fade, at the volume restored from
        // before the fade.
        MediaPlayer.Stop();
        m_MusicVolume = m_ReturnToVolume; //Put the volume back to where it was when queuing up the next song
        // Playing the queued song with no fade also disables the playlist again.
        PlaySongWithFade(m_QueuedSong, false);
        m_UpdateFunc = UpdateNop;
      }
      // The volume can end slightly below zero on the last step; it is passed to MediaPlayer
      // unclamped.
      MediaPlayer.Volume = m_MusicVolume;
    }

    void UpdateFadeOut(GameTime gt)
    {
      //There's still some time left before the song is muted completely, 
      //so continue to ramp down the volume
      if (m_MusicVolume > 0.0f)
      {
        float currentTime = (float)gt.TotalGameTime.TotalSeconds;
        float deltaTime = currentTime - m_LastTime; //How long was the last frame?
        m_LastTime = currentTime;
        m_MusicVolume -= (deltaTime / m_FadeRate); //This rate is tied into the FadeRate
      }
      else //This gets hit on the first frame of when the volume has equaled or madeitbelow 0.0f
      {
        MediaPlayer.Stop();
        m_MusicVolume = m_ReturnToVolume; 
        m_UpdateFunc = UpdateNop;
      }
      MediaPlayer.Volume = m_MusicVolume;
    }

    void AdvancePlaylist()
    {
      m_CurrSongIndex++;
      // An empty playlist makes this divide by zero.
      m_CurrSongIndex %= m_Playlist.Count;
      MediaPlayer.Play(m_AllSongs[m_Playlist[m_CurrSongIndex]]);
    }

    #endregion
  }
}
