using System;
using System.Drawing;
using System.Windows.Forms;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The render window's handle and the mouse and key state seen on it.
    /// </summary>
    public interface IInputSource
    {
        IntPtr WindowHandle { get; }
        Point MouseLocation { get; }
        MouseButtons MouseButtons { get; }
        bool IsKeyDown(Keys key);
        bool IsKeyUp(Keys key);
    }
}
