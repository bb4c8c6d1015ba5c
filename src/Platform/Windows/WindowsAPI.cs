using System.Runtime.InteropServices;

namespace Platform.Windows
{
    public static class WindowsAPI
    {
        /// <summary>
        /// Windows keeps a display counter; 0 lowers it and the cursor is hidden below 0.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int ShowCursor(int show);
    }
}
