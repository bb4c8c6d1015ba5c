using System.Collections.Generic;
using System.Drawing;
using static Platform.Windows.EnumerateDisplays;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// A screen and the resolutions offered for it, in the order the dialog lists them.
    /// </summary>
    class DisplayInformation
    {
        public DisplayInfo DisplayInfo { get; set; }
        public List<Size> Resolutions { get; set; }
    }
}
