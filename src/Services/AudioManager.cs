/*
 * Plays one audio file at a time through BASS. Initialize must run before anything else, and
 * Shutdown unloads the stream and frees BASS. LoadStream reads the whole file into a pinned array,
 * creates a stream over that memory and registers an end-of-stream sync; UnloadStream stops and
 * frees the stream, then unpins the array. A position set while no stream is loaded is cached and
 * applied at the next load. BASS failures are logged through ILog, except when reading the
 * position of a loaded stream, which throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Un4seen.Bass;
using Syvidor.Daltavia.Stubble;
using System.Windows;

namespace Syvidor.Daltavia.Stubble.Services
{
    public class AudioManager
    {
        private readonly ILog _log;
        /// <summary>
        /// Passed to BASS_Init as the window for the output device.
        /// </summary>
        private readonly IntPtr _windowHandle;
        
        /// <summary>
        /// BASS stream handle; 0 means none is loaded.
        /// </summary>
        private int _streamHandle;
        /// <summary>
        /// Frequency read at load, the base for PlaybackTempoInPercent; reset to 0 when the stream
        /// is freed.
        /// </summary>
        private float _originalSampleRate;
        /// <summary>
        /// Passed to BASS_ChannelPlay: true plays from the start, false resumes. Stop sets it, and
        /// pause, end of stream and a position applied at load clear it.
        /// </summary>
        bool _restart = true;
        /// <summary>
        /// Holds the position only while no stream is loaded.
        /// </summary>
        private double _streamPositionCache;

        /// <summary>
        /// Keeps the loaded bytes pinned, because BASS reads from their address for as long as the
        /// stream exists.
        /// </summary>
        GCHandle _streamGcHandle;
        /// <summary>
        /// Keeps the callback delegate alive, since native BASS holds only a pointer to it and the
        /// GC would otherwise collect it.
        /// </summary>
        SYNCPROC _endOfStreamSyncProc;
        
        private const int DefaultDevice = -1; // Default sound device
        private const int DefaultFrequency = 44100; // 44.1kHz
        
        public bool IsStreamValid => _streamHandle != 0;
        public double StreamPositionInSeconds
        {
            // With a stream loaded, a failed position read throws InvalidOperationException.
            get => IsStreamValid ? GetPositionInSeconds(_streamHandle) : _streamPositionCache;
            set
            {
                if (IsStreamValid)
                {
                    SetPositionInSeconds(_streamHandle, value);
                }
                else
                {
                    _streamPositionCache = value;
                }
            }
        }
        public bool IsInitialized { get; private set; }
        public bool IsPlaying
        {
            get => IsInitialized && IsStreamValid && Bass.BASS_ChannelIsActive(_streamHandle) == BASSActive.BASS_ACTIVE_PLAYING;
            // Play or Pause runs only when the requested state differs from the current one.
            set {if (value != IsPlaying){if (value){ Play();}else{ Pause();}}}
        }
        public float PlaybackTempoInPercent
        {
            // Example: original 44100 Hz and SampleRate 22050 give 50; setting 150 sets 66150 Hz.
            get => SampleRate / _originalSampleRate * 100;
            set => SampleRate = value / 100 * _originalSampleRate;
        }
        public float SampleRate
        {
            // With no stream, BASS fails, the error is logged and 0 is returned.
            get => GetChannelAttribute(BASSAttribute.BASS_ATTRIB_FREQ);
            set => SetChannelAttribute(BASSAttribute.BASS_ATTRIB_FREQ, value);
        }
        public bool HasReachedEndOfStream { get; private set; }
        public double StreamLength { get; private set; }
        public AudioManager(ILog log, IntPtr windowHandle)
        {
            _log = log;
            _windowHandle = windowHandle;
        }

        /// <summary>
        /// Runs once; IsInitialized becomes true even if BASS_Init fails, in which case only an
        /// error is logged.
        /// </summary>
        public void Initialize()
        {
            if (!IsInitialized)
            {
                PreventSplashScreen();

                if (!Bass.BASS_Init(DefaultDevice, DefaultFrequency, BASSInit.BASS_DEVICE_DEFAULT, _windowHandle))
                    Error("Could not init BASS: {0}", Bass.BASS_ErrorGetCode());

                IsInitialized = true;
            }
        }

        public void Shutdown()
        {
            if (IsInitialized)
            {
                UnloadStream();

                if (!Bass.BASS_Free())
                    Error("Could not shut down BASS: {0}", Bass.BASS_ErrorGetCode());

                IsInitialized = false;
            }
        }

        /// <summary>
        /// Mp3 files get BASS_STREAM_PRESCAN for exact length and seeking. Returns whether the
        /// stream was created; on failure the array stays pinned until the next UnloadStream.
        /// </summary>
        public bool LoadStream(string filepath)
        {
            UnloadStream();

            // Load file to memory to prevent streaming
            var bytes = DemoPlayer.Instance.GetStream(filepath).ReadAllBytesAndDispose();
            _streamGcHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);

            var flags = (IsMp3File(filepath) ? BASSFlag.BASS_STREAM_PRESCAN : 0);

            _streamHandle = Bass.BASS_StreamCreateFile(_streamGcHandle.AddrOfPinnedObject(), 0, bytes.Length, flags);
                
            if (_streamHandle != 0)
            {
                _originalSampleRate = SampleRate;
                // The length is needed first, since a position at or past it only marks the end.
                UpdateStreamLength();
                // A position stored while no stream was loaded is applied now, and playback
                // resumes there; a stored 0 means play from the start.
                if (_streamPositionCache == 0)
                    _restart = true;
                else
                {
                    StreamPositionInSeconds = _streamPositionCache;
                    _restart = false;
                }

                _endOfStreamSyncProc = OnEndOfStream;

                Bass.BASS_ChannelSetSync(_streamHandle, BASSSync.BASS_SYNC_END, 0, _endOfStreamSyncProc, IntPtr.Zero);
            }
            else
            {
                Error("Could not load BASS stream from file {0}: {1}", filepath, Bass.BASS_ErrorGetCode());
            }
            return IsStreamValid;
        }

        /// <summary>
        /// Order matters: stop, free the stream, then unpin the bytes it reads. The handle is
        /// already 0 when the position is reset, so that setter clears the cache.
        /// </summary>
        public void UnloadStream()
        {
            var wasLoaded = IsStreamValid;
            if (wasLoaded)
                Stop();

            EnsureStreamIsFree();

            if (_streamGcHandle.IsAllocated)
                _streamGcHandle.Free();
            HasReachedEndOfStream = false;
            // A position stored while no stream was loaded is kept for the next stream.
            if (wasLoaded)
                StreamPositionInSeconds = 0;
            StreamLength = 0;
        }

        public void Play()
        {
            // _restart decides between starting over and resuming; errors are only logged.
            if (!Bass.BASS_ChannelPlay(_streamHandle, _restart))
                Error("Could not play BASS channel: {0}", Bass.BASS_ErrorGetCode());
        }

        public void Pause()
        {
            // _restart changes only when the pause succeeds.
            if (Bass.BASS_ChannelPause(_streamHandle))
            {
                _restart = false;
                return;
            }
            Error("Could not pause BASS channel: {0}", Bass.BASS_ErrorGetCode());
        }
        
        public void Stop()
        {
            // Success means the next Play starts from the beginning.
            if (Bass.BASS_ChannelStop(_streamHandle))
            {
                _restart = true;
                return;
            }
            Error("Could not stop BASS channel: {0}", Bass.BASS_ErrorGetCode());
        }

        /// <summary>
        /// Gives false and 0 when BASS reports no position, for example with no stream loaded.
        /// </summary>
        public bool TryGetPositionInSeconds(out double pos) => TryGetStreamPositionInSeconds(_streamHandle, out pos);


        private void UpdateStreamLength()
        {
            var len = Bass.BASS_ChannelGetLength(_streamHandle, BASSMode.BASS_POS_BYTE);
            StreamLength = Bass.BASS_ChannelBytes2Seconds(_streamHandle, len);
        }
        
        /// <summary>
        /// Example: with a length of 120 s, 130 only sets HasReachedEndOfStream without seeking,
        /// while 30 clears it and seeks.
        /// </summary>
        private void SetPositionInSeconds(int handle, double pos)
        {
            if (pos >= StreamLength)
            {
                HasReachedEndOfStream = true;
            }
            else
            {
                HasReachedEndOfStream = false;
                if (pos < StreamLength && !Bass.BASS_ChannelSetPosition(handle, pos))
                    Error("Could not set BASS channel position: {0}", Bass.BASS_ErrorGetCode());
            }
        }

        private double GetPositionInSeconds(int handle)
        {
            if (!TryGetStreamPositionInSeconds(handle, out var pos))
                throw new InvalidOperationException("Could not get channel position: " + Bass.BASS_ErrorGetCode());
            return pos;
        }

        private bool TryGetStreamPositionInSeconds(int handle, out double position)
        {
            // BASS returns -1 on error; otherwise the byte position is converted to seconds.
            var pos = Bass.BASS_ChannelGetPosition(handle);
            if (pos >= 0)
            {
                position = Bass.BASS_ChannelBytes2Seconds(handle, pos);
                return true;
            }
            position = 0;
            return false;
        }
        
        private void OnEndOfStream(int handle, int channel, int data, IntPtr user)
        {
            // Called by BASS at the end of the stream; clearing _restart keeps the next Play from
            // restarting.
            _restart = false;
            HasReachedEndOfStream = true;
        }
        
        private void EnsureStreamIsFree() => EnsureStreamIsFree(ref _streamHandle);
        /// <summary>
        /// Does nothing for 0; otherwise frees the stream, zeroes the handle and resets the
        /// original rate.
        /// </summary>
        private void EnsureStreamIsFree(ref int handle)
        {
            if (handle != 0)
            {
                Bass.BASS_StreamFree(handle);
                handle = 0;
                _originalSampleRate = 0;
            }
        }
        
        private float GetChannelAttribute(BASSAttribute attribute)
        {
            var result = 0f;
            if (!Bass.BASS_ChannelGetAttribute(_streamHandle, attribute, ref result))
                Error("Could not get attribute {0}: {1}", attribute, Bass.BASS_ErrorGetCode());
            return result;
        }
        
        private void SetChannelAttribute(BASSAttribute attribute, float value)
        {
            if (!Bass.BASS_ChannelSetAttribute(_streamHandle, attribute, value))
                Error("Could not set attribute {0}: {1}", attribute, Bass.BASS_ErrorGetCode());
        }
        
        private void Error(string format, params object[] args) => _log.Error(string.Format(format, args));
        
        private static void PreventSplashScreen() => BassNet.Registration("registered-user@licensee.example", "YOUR-BASS-NET-REGISTRATION-KEY");

        /// <summary>
        /// Compares the extension case-insensitively, so "track.MP3" matches.
        /// </summary>
        private static bool IsMp3File(string filepath) => Path.GetExtension(filepath).Equals(".mp3", StringComparison.OrdinalIgnoreCase);
    }
}
