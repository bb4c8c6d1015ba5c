using System.Drawing;
using static Platform.Windows.EnumerateDisplays;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// The render resolution, screen and window mode the demo is launched with.
    /// </summary>
    class SettingsChoice
    {
        public SettingsChoice(Size resolution, DisplayInfo displayInfo, bool isFullscreen)
        {
            Resolution = resolution;
            DisplayInfo = displayInfo;
            IsFullscreen = isFullscreen;
        }

        public Size Resolution { get; }
        public DisplayInfo DisplayInfo { get; }
        public bool IsFullscreen { get; }
    }
}
