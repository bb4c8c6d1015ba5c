/*
 * Tracks mouse position, mouse buttons and key states for one Windows Forms control by handling
 * its events, and exposes them through IInputSource for polling. Key states are held in a
 * 256-entry array indexed by key code, set on KeyDown and cleared on KeyUp. Mouse buttons are
 * stored on click, double-click and down, and removed on up.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class FormsInputSource : IInputSource
    {
        private readonly Control _focusedControl;
        /// <summary>
        /// Indexed by the numeric Keys value; for example, Keys.A is index 65.
        /// </summary>
        private readonly bool[] _keyStates = new bool[256];

        public FormsInputSource(Control focusedControl)
        {
            System.Array.Clear(_keyStates, 0, _keyStates.Length);

            // register events.
            focusedControl.MouseMove += FocusedControl_MouseMove;
            // Click, double-click and down store e.Button, so MouseButtons holds the button of
            // the latest of these events; up, which comes after the clicks, clears it.
            focusedControl.MouseClick += FocusedControl_MouseButtonChanged;
            focusedControl.MouseDoubleClick += FocusedControl_MouseButtonChanged;
            focusedControl.MouseDown += FocusedControl_MouseButtonChanged;
            focusedControl.MouseUp += FocusedControl_MouseUp;

            focusedControl.KeyDown += FocusedControl_KeyDown;
            focusedControl.KeyUp += FocusedControl_KeyUp;

            _focusedControl = focusedControl;
        }

        /// <summary>
        /// Returns zero until the control's handle exists, because reading Control.Handle would
        /// create the handle early; DemoPlayer will not build a device from a zero handle.
        /// </summary>
        public IntPtr WindowHandle => !_focusedControl.IsHandleCreated ? IntPtr.Zero : _focusedControl.Handle;

        public Point MouseLocation { get; private set; }

        public MouseButtons MouseButtons { get; private set; }

        public bool IsKeyDown(Keys key)
        {
            return _keyStates[(int) key];
        }

        public bool IsKeyUp(Keys key)
        {
            return !IsKeyDown(key);
        }

        void FocusedControl_MouseMove(object sender, MouseEventArgs e)
        {
            MouseLocation = e.Location;
        }

        void FocusedControl_MouseButtonChanged(object sender, MouseEventArgs e)
        {
            MouseButtons = e.Button;
        }

        void FocusedControl_MouseUp(object sender, MouseEventArgs e)
        {
            // Only the released button's flags are cleared: Left|Right with Left released leaves
            // Right.
            MouseButtons &= ~e.Button;
        }

        void FocusedControl_KeyUp(object sender, KeyEventArgs e)
        {
            _keyStates[(int)e.KeyCode] = false;
        }

        void FocusedControl_KeyDown(object sender, KeyEventArgs e)
        {
            _keyStates[(int)e.KeyCode] = true;
        }
    }
}
