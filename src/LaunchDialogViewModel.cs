using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// What the launch dialog shows and what the user picks in it. The displays are taken once,
    /// and the first display with its first resolution is selected until the user chooses.
    /// </summary>
    class LaunchDialogViewModel
    {
        DisplayInformation _selectedDisplay;

        public LaunchDialogViewModel(IEnumerable<DisplayInformation> displays)
        {
            AllDisplays = displays.ToList();
            SelectedDisplay = AllDisplays.First();
        }

        public List<DisplayInformation> AllDisplays { get; }

        /// <summary>
        /// Choosing a display moves the resolution to that display's first one.
        /// </summary>
        public DisplayInformation SelectedDisplay
        {
            get
            {
                return _selectedDisplay;
            }
            set
            {
                _selectedDisplay = value;
                SelectedResolution = value.Resolutions.First();
            }
        }

        public Size SelectedResolution { get; set; }
        public bool Fullscreen { get; set; }
        public string DemoTitle { get; set; }
        public string Copyright { get; set; }
        public Stream SplashStream { get; set; }
        public Icon ApplicationIcon { get; set; }
        public string LaunchButtonText { get; set; } = "Launch";
    }
}
