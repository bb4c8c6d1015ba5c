// Stand-in for the BASS audio library's .NET wrapper (Bass.Net, namespace Un4seen.Bass), holding only
// what the player calls. It plays like BASS on a machine with no sound card: streams make no sound,
// and a playing channel's position follows the clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NLayer;

namespace Un4seen.Bass
{
    public enum BASSInit { BASS_DEVICE_DEFAULT = 0 }

    public enum BASSFlag { BASS_STREAM_PRESCAN = 0x20000 }

    public enum BASSActive { BASS_ACTIVE_STOPPED = 0, BASS_ACTIVE_PLAYING = 1, BASS_ACTIVE_PAUSED = 3 }

    public enum BASSMode { BASS_POS_BYTE = 0 }

    public enum BASSSync { BASS_SYNC_END = 2 }

    public enum BASSAttribute { BASS_ATTRIB_FREQ = 1 }

    public enum BASSError { BASS_OK = 0, BASS_ERROR_HANDLE = 5, BASS_ERROR_INIT = 8, BASS_ERROR_ALREADY = 14, BASS_ERROR_FILEFORM = 41 }

    public delegate void SYNCPROC(int handle, int channel, int data, IntPtr user);

    public static class BassNet
    {
        /// <summary>
        /// Accepts the call; it approves no key.
        /// </summary>
        public static void Registration(string email, string key)
        {
        }
    }

    public static class Bass
    {
        /// <summary>
        /// A stream: its original format, its length in decoded PCM bytes and its position in sample
        /// frames, moved on by the clock time since Since at Freq frames a second while playing.
        /// </summary>
        class Channel
        {
            public int Rate, BlockAlign, EndSync;
            public long Length;
            public float Freq;
            public double Frames, Since;
            public BASSActive State;
            public SYNCPROC End;
            public IntPtr EndUser;
        }

        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly Dictionary<int, Channel> Channels = new Dictionary<int, Channel>();
        static bool _init;
        static int _lastHandle;
        static BASSError _error;

        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            if (_init)
                return Fail(BASSError.BASS_ERROR_ALREADY);
            _init = true;
            return Ok();
        }

        public static bool BASS_Free()
        {
            if (!_init)
                return Fail(BASSError.BASS_ERROR_INIT);
            Channels.Clear();
            _init = false;
            return Ok();
        }

        public static BASSError BASS_ErrorGetCode() => _error;

        /// <summary>
        /// Copies the bytes; a PCM WAV or an MP3 makes a stream, other data gives 0.
        /// </summary>
        public static int BASS_StreamCreateFile(IntPtr memory, long offset, long length, BASSFlag flags)
        {
            if (!_init)
            {
                Fail(BASSError.BASS_ERROR_INIT);
                return 0;
            }
            var data = new byte[length];
            Marshal.Copy(new IntPtr(memory.ToInt64() + offset), data, 0, data.Length);
            var c = ReadWav(data) ?? ReadMp3(data);
            if (c == null)
            {
                Fail(BASSError.BASS_ERROR_FILEFORM);
                return 0;
            }
            c.Freq = c.Rate;
            Channels[++_lastHandle] = c;
            Ok();
            return _lastHandle;
        }

        public static bool BASS_StreamFree(int handle) => Find(handle, out var c) && Channels.Remove(handle);

        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            if (!Find(handle, out var c))
                return false;
            if (restart)
                c.Frames = 0;
            c.State = BASSActive.BASS_ACTIVE_PLAYING;
            return true;
        }

        public static bool BASS_ChannelPause(int handle) => SetState(handle, BASSActive.BASS_ACTIVE_PAUSED);

        public static bool BASS_ChannelStop(int handle) => SetState(handle, BASSActive.BASS_ACTIVE_STOPPED);

        public static BASSActive BASS_ChannelIsActive(int handle) => Find(handle, out var c) ? c.State : BASSActive.BASS_ACTIVE_STOPPED;

        public static long BASS_ChannelGetLength(int handle, BASSMode mode) => Find(handle, out var c) ? c.Length : -1;

        public static double BASS_ChannelBytes2Seconds(int handle, long pos) => Find(handle, out var c) ? (double)pos / c.Rate / c.BlockAlign : -1;

        public static bool BASS_ChannelSetPosition(int handle, double seconds)
        {
            if (!Find(handle, out var c))
                return false;
            c.Frames = seconds * c.Rate;
            return true;
        }

        public static long BASS_ChannelGetPosition(int handle) => Find(handle, out var c) ? (long)c.Frames * c.BlockAlign : -1;

        /// <summary>
        /// Keeps one END sync a channel; its procedure is called when playback reaches the end.
        /// </summary>
        public static int BASS_ChannelSetSync(int handle, BASSSync type, long param, SYNCPROC proc, IntPtr user)
        {
            if (!Find(handle, out var c))
                return 0;
            c.End = proc;
            c.EndUser = user;
            return c.EndSync = ++_lastHandle;
        }

        public static bool BASS_ChannelGetAttribute(int handle, BASSAttribute attrib, ref float value)
        {
            if (!Find(handle, out var c))
                return false;
            value = c.Freq;
            return true;
        }

        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            if (!Find(handle, out var c))
                return false;
            c.Freq = value;
            return true;
        }

        static bool SetState(int handle, BASSActive state)
        {
            if (!Find(handle, out var c))
                return false;
            c.State = state;
            return true;
        }

        /// <summary>
        /// Looks the channel up and brings its position up to the clock; a channel that reaches its
        /// end stops there and calls its END sync.
        /// </summary>
        static bool Find(int handle, out Channel c)
        {
            c = null;
            if (!_init)
                return Fail(BASSError.BASS_ERROR_INIT);
            if (!Channels.TryGetValue(handle, out c))
                return Fail(BASSError.BASS_ERROR_HANDLE);
            var now = Clock.Elapsed.TotalSeconds;
            if (c.State == BASSActive.BASS_ACTIVE_PLAYING)
            {
                c.Frames += (now - c.Since) * c.Freq;
                if (c.Frames >= c.Length / c.BlockAlign)
                {
                    c.Frames = c.Length / c.BlockAlign;
                    c.State = BASSActive.BASS_ACTIVE_STOPPED;
                    c.End?.Invoke(c.EndSync, handle, 0, c.EndUser);
                }
            }
            c.Since = now;
            return Ok();
        }

        /// <summary>
        /// Walks the RIFF chunks: "fmt " gives the rate and block size, "data" the length.
        /// </summary>
        static Channel ReadWav(byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
                return null;
            Channel c = null;
            long length = -1;
            for (long i = 12; i + 8 <= d.Length; )
            {
                var id = Encoding.ASCII.GetString(d, (int)i, 4);
                long size = BitConverter.ToUInt32(d, (int)i + 4);
                if (id == "fmt ")
                    c = new Channel { Rate = BitConverter.ToInt32(d, (int)i + 12), BlockAlign = BitConverter.ToInt16(d, (int)i + 20) };
                else if (id == "data")
                    length = size;
                i += 8 + size + (size & 1);
            }
            if (c == null || length < 0)
                return null;
            c.Length = length;
            return c;
        }

        /// <summary>
        /// MpegFile.Length counts 32-bit float samples; the stream's PCM is 16-bit.
        /// </summary>
        static Channel ReadMp3(byte[] d)
        {
            try
            {
                using (var mp3 = new MpegFile(new MemoryStream(d)))
                    return new Channel { Rate = mp3.SampleRate, BlockAlign = 2 * mp3.Channels, Length = mp3.Length / 2 };
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        static bool Ok()
        {
            _error = BASSError.BASS_OK;
            return true;
        }

        static bool Fail(BASSError error)
        {
            _error = error;
            return false;
        }
    }
}
