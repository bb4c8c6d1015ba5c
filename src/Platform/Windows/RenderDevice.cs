/*
 * Creates a WGL context on a window's device context. The constructor sets a pixel format, creates
 * the context and makes it current, then loads GL's later entry points and registers the debug
 * callback. The device context and the context live until Dispose, which unbinds the context,
 * deletes it and releases the device context. SwapBuffers shows the back buffer.
 */
using System;
using System.Runtime.InteropServices;
using OpenGL;

namespace Platform.Windows
{
    /// <summary>
    /// A WGL context on a window. The constructor makes it current, loads GL's entry points and
    /// turns on GL's debug messages.
    /// </summary>
    public class RenderDevice : IDisposable
    {
        /// <summary>
        /// The field order and sizes follow the Win32 layout. Two ushorts, one uint, twenty bytes
        /// and three uints come to the 40 bytes set in nSize.
        /// </summary>
        struct PIXELFORMATDESCRIPTOR
        {
            public ushort nSize, nVersion;
            public uint dwFlags;
            public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift,
                cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits,
                cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
            public uint dwLayerMask, dwVisibleMask, dwDamageMask;
        }

        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR pfd);

        [DllImport("gdi32.dll")]
        static extern bool SetPixelFormat(IntPtr hdc, int format, ref PIXELFORMATDESCRIPTOR pfd);

        [DllImport("gdi32.dll")]
        static extern bool SwapBuffers(IntPtr hdc);

        [DllImport("opengl32.dll")]
        static extern IntPtr wglCreateContext(IntPtr hdc);

        [DllImport("opengl32.dll")]
        static extern bool wglMakeCurrent(IntPtr hdc, IntPtr hglrc);

        [DllImport("opengl32.dll")]
        static extern bool wglDeleteContext(IntPtr hglrc);

        [DllImport("opengl32.dll")]
        static extern IntPtr wglGetProcAddress(string name);

        /// <summary>
        /// The window is kept because ReleaseDC needs it together with the device context.
        /// </summary>
        readonly IntPtr _window, _dc, _context;

        public RenderDevice(IntPtr windowHandle)
        {
            _window = windowHandle;
            _dc = GetDC(windowHandle);

            // Double-buffered RGBA, 32 colour bits, 24 depth bits:
            // PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL | PFD_DOUBLEBUFFER.
            var pfd = new PIXELFORMATDESCRIPTOR { nSize = 40, nVersion = 1, dwFlags = 0x25, cColorBits = 32, cDepthBits = 24 };
            // ChoosePixelFormat returns the index of the closest format, or 0 if none matches. In
            // that case SetPixelFormat fails and the constructor throws.
            if (!SetPixelFormat(_dc, ChoosePixelFormat(_dc, ref pfd), ref pfd)) throw new InvalidOperationException("Cannot set a pixel format on the render window.");

            _context = wglCreateContext(_dc);
            if (_context == IntPtr.Zero) throw new InvalidOperationException("Cannot create an OpenGL context on the render window.");

            // The order matters: wglGetProcAddress only returns entry points for a current
            // context, and EnableDebugOutput calls a loaded entry point.
            MakeCurrent();
            GLExtensionLoader.LoadAll(wglGetProcAddress);
            GL.EnableDebugOutput();
        }

        public void MakeCurrent()
        {
            if (!wglMakeCurrent(_dc, _context)) throw new InvalidOperationException("Cannot make the OpenGL context current.");
        }

        public void SwapBuffers() => SwapBuffers(_dc);

        public void Dispose()
        {
            // The context is unbound before it is deleted, and the device context is released
            // last, after nothing uses it.
            wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
            wglDeleteContext(_context);
            ReleaseDC(_window, _dc);
        }
    }
}
