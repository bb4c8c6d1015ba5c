/*
 * Lists the screens WinForms reports and copies each one's bounds into a RECT. DisplayInfo derives
 * the width and height from those edges.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Platform.Windows
{
    public static class EnumerateDisplays
    {
        public struct RECT
        {
            public int left, top, right, bottom;
        }

        public class DisplayInfo
        {
            public RECT ScreenArea { get; set; }
            /// <summary>
            /// Example: a screen left of the primary with left -1920 and right 0 gives a width of
            /// 1920.
            /// </summary>
            public int ScreenWidth => ScreenArea.right - ScreenArea.left;
            public int ScreenHeight => ScreenArea.bottom - ScreenArea.top;
            public Size ScreenSize => new Size(ScreenWidth, ScreenHeight);
        }

        /// <summary>
        /// One entry a screen, in the order the system lists them.
        /// </summary>
        public static List<DisplayInfo> GetDisplayInfo()
        {
            return Screen.AllScreens.Select(screen => new DisplayInfo
            {
                ScreenArea = new RECT
                {
                    left = screen.Bounds.Left,
                    top = screen.Bounds.Top,
                    right = screen.Bounds.Right,
                    bottom = screen.Bounds.Bottom,
                },
            }).ToList();
        }
    }
}
