using System.Diagnostics;
using Syvidor.Daltavia.Stubble.Lua.Renderer;

namespace Syvidor.Daltavia.Stubble.Services
{
    /// <summary>
    /// The script's global "platform": clock, beat, resolutions, input and the soundtrack. While a
    /// soundtrack is loaded, its position is the demo's time.
    /// </summary>
    public class PlatformUserData
    {
        private readonly AudioManager _audioManager;
        private readonly Stopwatch _clock = new Stopwatch();

        public vec2 resolution;
        public vec2 render_resolution;
        public double beats_per_minute = 120;
        /// <summary>
        /// The demo clock in seconds. While not paused, the time that passed since it was last
        /// read is added on the next read.
        /// </summary>
        public double time_s;

        public PlatformUserData(IInputSource inputSource, AudioManager audioManager, IDaltavia daltavia)
        {
            _audioManager = audioManager;
            this.daltavia = daltavia;
            input = new LuaInputSource(inputSource, this);
        }

        public IDaltavia daltavia { get; }

        public bool is_in_demotool => daltavia != null;

        public LuaInputSource input { get; }

        /// <summary>
        /// Starts true: the loader phase runs paused. Pausing also pauses a loaded soundtrack.
        /// </summary>
        public bool is_paused
        {
            get { return !_clock.IsRunning; }
            set
            {
                Advance();
                if (value) _clock.Reset(); else _clock.Start();
                if (_audioManager.IsStreamValid) _audioManager.IsPlaying = !value;
            }
        }

        public double get_time_s()
        {
            if (_audioManager.IsStreamValid) return _audioManager.StreamPositionInSeconds;
            Advance();
            return time_s;
        }

        public void set_time_s(double s)
        {
            Advance();
            time_s = s;
            if (_audioManager.IsStreamValid) _audioManager.StreamPositionInSeconds = s;
        }

        public double get_beat() => get_time_s() * beats_per_minute / 60;

        public void set_beat(double beat) => set_time_s(beat * 60 / beats_per_minute);

        /// <summary>
        /// Reads the file through DemoPlayer.GetStream, so from the demo's folder or archive.
        /// </summary>
        public bool load_soundtrack(string filepath) => _audioManager.LoadStream(filepath);

        private void Advance()
        {
            time_s += _clock.Elapsed.TotalSeconds;
            if (_clock.IsRunning) _clock.Restart();
        }
    }
}
