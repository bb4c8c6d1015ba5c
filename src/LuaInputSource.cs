/*
 * Exposes input to Lua scripts under lowercase names. Values are read live from an IInputSource,
 * and PlatformUserData's resolution is used to normalize the mouse position.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Syvidor.Daltavia.Stubble.Lua.Renderer;
using Syvidor.Daltavia.Stubble.Services;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class LuaInputSource
    {
        private readonly IInputSource _inputSource;
        private readonly PlatformUserData _platform;

		public vec2 mouse_pos
        {
            get
            {
                var m = _inputSource.MouseLocation;
                var rez = _platform.resolution;
                // Divides the pixel position by the viewport resolution: (480, 270) at 1920x1080
                // gives (0.25, 0.25).
                return vec2.make(m.X/rez.x, m.Y/rez.y);
            }
        }

        public bool is_left_mouse_down
        {
            get { return IsMouseButtonDown(MouseButtons.Left); }
        }

        public bool is_middle_mouse_down
        {
            get { return IsMouseButtonDown(MouseButtons.Middle); }
        }

        public bool is_right_mouse_down
        {
            get { return IsMouseButtonDown(MouseButtons.Right); }
        }

        public bool is_x1_mouse_down
        {
            get { return IsMouseButtonDown(MouseButtons.XButton1); }
        }

        public bool is_x2_mouse_down
        {
            get { return IsMouseButtonDown(MouseButtons.XButton2); }
        }

        public bool is_key_down(int key)
        {
            // Key numbers are Windows Forms Keys values; for example, 65 is A.
            return _inputSource.IsKeyDown((Keys)key);
        }

        public bool is_key_up(int key)
        {
            return _inputSource.IsKeyUp((Keys)key);
        }

        public LuaInputSource(IInputSource inputSource, PlatformUserData platform)
        {
            _inputSource = inputSource;
            _platform = platform;
        }

        private bool IsMouseButtonDown(MouseButtons button)
        {
            // True only when every flag of button is set in the stored buttons, so other buttons
            // held at the same time make no difference.
            return button == (_inputSource.MouseButtons & button);
        }
	}
}
