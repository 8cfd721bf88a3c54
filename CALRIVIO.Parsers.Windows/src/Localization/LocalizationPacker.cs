/*
 * Defines the localization collection named "packer", holding the display strings that report
 * detected packers or none.
 */
using CALRIVIO.UILayout;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.Parsers.Windows.Localization
{
    public class LocalizationPacker : LocalizationCollection
    {
        public override string Name => "packer";
        public readonly KUIPrimitive DetectedPackers = new("Detected Packers");
        public readonly KUIPrimitive NoPackers = new("No Packers");
    }
}
