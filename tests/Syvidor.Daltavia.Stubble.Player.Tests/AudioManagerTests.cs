/*
 * Exercises AudioManager against WAV and MP3 files written to the temp folder. xUnit builds a
 * fresh instance for each test: the constructor initializes the manager with a log that collects
 * errors, and Dispose shuts it down and deletes every file the test wrote. Each test loads a file
 * and drives playback through Play, Pause, IsPlaying and the position and tempo properties. It
 * then checks lengths and positions against the clip's frame count and sample rate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Syvidor.Daltavia.Stubble.Services;
using Xunit;

namespace Syvidor.Daltavia.Stubble.Tests
{
    /// <summary>
    /// The soundtrack through AudioManager over the BASS stand-in, on files made here and read from
    /// disk by DemoPlayer's default GetStream.
    /// </summary>
    public class AudioManagerTests : IDisposable
    {
        /// <summary>
        /// Receives every message passed to the log's second delegate, so a test can assert that no
        /// error was logged or that a failed load named its file.
        /// </summary>
        readonly List<string> _errors = new List<string>();
        readonly AudioManager _audio;
        readonly List<string> _files = new List<string>();

        public AudioManagerTests()
        {
            // Only the error delegate records anything; the other two discard their messages.
            _audio = new AudioManager(new GenericLog(m => { }, _errors.Add, d => { }), IntPtr.Zero);
            _audio.Initialize();
        }

        public void Dispose()
        {
            _audio.Shutdown();
            // Deletes each path that Write recorded, including files that failed to load.
            _files.ForEach(File.Delete);
        }

        string Write(string extension, byte[] bytes)
        {
            // A GUID name keeps files from different tests apart.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllBytes(path, bytes);
            _files.Add(path);
            return path;
        }

        /// <summary>
        /// A silent 8 kHz 16-bit stereo WAV; an odd-sized chunk before "fmt " needs the chunk walk
        /// and its pad byte.
        /// </summary>
        string Wav(int frames) => Write(".wav", WavBytes(frames));

        internal static byte[] WavBytes(int frames)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("RIFFxxxxWAVELIST"));
            // The chunk size is 3, but four bytes follow: three bytes of data plus the pad byte
            // that keeps the next chunk on an even offset.
            w.Write(3);
            w.Write(new byte[4]);
            w.Write(Encoding.ASCII.GetBytes("fmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)2);
            w.Write(8000);
            // The byte rate of 32000 is 8000 samples per second times a block align of 4, which is
            // 2 channels of 2 bytes.
            w.Write(32000);
            w.Write((short)4);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            // Each frame is 4 bytes, so 4000 frames give a 16000-byte data chunk lasting 4000 /
            // 8000 = 0.5 s.
            w.Write(frames * 4);
            w.Write(new byte[frames * 4]);
            return stream.ToArray();
        }

        [Fact]
        public void PlaysAndPausesWav()
        {
            Assert.True(_audio.LoadStream(Wav(4000)));
            // The length must be exact, so the chunk walk has to find both fmt and data past the
            // LIST chunk.
            Assert.Equal(0.5, _audio.StreamLength);

            _audio.Play();
            Thread.Sleep(30);
            Assert.True(_audio.IsPlaying);
            // After a 30 ms sleep the position should be past 20 ms; the gap leaves room for
            // start-up delay.
            Assert.True(_audio.StreamPositionInSeconds > 0.02);

            // Clearing IsPlaying pauses, and the position must then hold exactly, not just move
            // less.
            _audio.IsPlaying = false;
            var held = _audio.StreamPositionInSeconds;
            Thread.Sleep(30);
            Assert.Equal(held, _audio.StreamPositionInSeconds);

            _audio.IsPlaying = true;
            Thread.Sleep(10);
            Assert.True(_audio.StreamPositionInSeconds > held);
            Assert.Empty(_errors);
        }

        [Fact]
        public void ReadsMp3LengthAndRejectsOtherData()
        {
            // 40 silent MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, mono) of 1152 samples each:
            // a 417-byte frame is its header and zeros.
            var mp3 = new byte[40 * 417];
            for (var i = 0; i < mp3.Length; i += 417)
            {
                mp3[i] = 0xFF;
                mp3[i + 1] = 0xFB;
                mp3[i + 2] = 0x90;
                mp3[i + 3] = 0xC4;
            }
            Assert.True(_audio.LoadStream(Write(".mp3", mp3)));
            // 40 × 1152 samples / 44100 Hz ≈ 1.0449 s, compared to 9 decimal places.
            Assert.Equal(40 * 1152 / 44100.0, _audio.StreamLength, 9);

            var text = Write(".wav", Encoding.ASCII.GetBytes("no audio here"));
            // The failed load leaves no valid stream, and the logged error must name both the path
            // and the BASS error code.
            Assert.False(_audio.LoadStream(text));
            Assert.False(_audio.IsStreamValid);
            Assert.Contains(_errors, e => e.Contains(text) && e.Contains("BASS_ERROR_FILEFORM"));
        }

        [Fact]
        public void SeekAtOrPastEndOnlyMarksEndAndPlaybackStopsThere()
        {
            _audio.LoadStream(Wav(4000));
            _audio.Play();
            _audio.Pause();
            // The first seek lands inside the 0.5 s clip; the second asks for exactly its length.
            _audio.StreamPositionInSeconds = 0.25;
            _audio.StreamPositionInSeconds = 0.5;
            Assert.True(_audio.HasReachedEndOfStream);
            // A seek to the end only sets the end flag and leaves the position where the previous
            // seek put it.
            Assert.Equal(0.25, _audio.StreamPositionInSeconds);

            // Seeking back before the end clears the flag. The remaining 10 ms then plays out well
            // within the 30 ms sleep, stopping at the length with the flag set again.
            _audio.StreamPositionInSeconds = 0.49;
            Assert.False(_audio.HasReachedEndOfStream);
            _audio.Play();
            Thread.Sleep(30);
            Assert.False(_audio.IsPlaying);
            Assert.True(_audio.HasReachedEndOfStream);
            Assert.Equal(0.5, _audio.StreamPositionInSeconds);
        }

        [Fact]
        public void APositionSetBeforeLoadingIsWherePlaybackStarts()
        {
            // With nothing loaded, the position is held and applied to the next stream loaded.
            _audio.StreamPositionInSeconds = 0.25;
            _audio.LoadStream(Wav(4000));
            Assert.False(_audio.HasReachedEndOfStream);
            Assert.Equal(0.25, _audio.StreamPositionInSeconds);

            _audio.Play();
            Assert.True(_audio.StreamPositionInSeconds >= 0.25);
        }

        [Fact]
        public void TempoFiftyHalvesTheRate()
        {
            _audio.LoadStream(Wav(4000));
            // Tempo 50 reports half of the file's 8000 Hz rate.
            _audio.PlaybackTempoInPercent = 50;
            Assert.Equal(4000, _audio.SampleRate);

            var clock = Stopwatch.StartNew();
            _audio.Play();
            Thread.Sleep(100);
            // Stream seconds per wall-clock second: about 0.5 at half tempo, with the range
            // allowing for start-up delay.
            var rate = _audio.StreamPositionInSeconds / clock.Elapsed.TotalSeconds;
            Assert.InRange(rate, 0.45, 0.51);
        }
    }
}
