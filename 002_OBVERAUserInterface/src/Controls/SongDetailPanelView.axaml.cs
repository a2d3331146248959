using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using OBVERA.UserInterface.Converters;

namespace OBVERA.UserInterface.Controls
{
    public partial class SongDetailPanelView : UserControl
    {
        public SongDetailPanelView()
        {
            // Resources are added before InitializeComponent so that static resource lookups in
            // the loaded markup can find these keys; reversing the two calls would leave them
            // unresolved while the XAML loads.
            AddResources();
            InitializeComponent();
        }

        private void AddResources()
        {
            Resources["IssueSeverityToBrushConverter"] = new IssueSeverityToBrushConverter();
            Resources["NonZeroConverter"] = new NonZeroConverter();
            Resources["ArrangementLetterBrushConverter"] = new ArrangementLetterBrushConverter();
            Resources["TuningFamilyBrushConverter"] = new TuningFamilyBrushConverter();
            Resources["RatingStarBrushConverter"] = new RatingStarBrushConverter();

            // FromUInt32 reads the value as ARGB, so the top byte is alpha: 0xD1 gives a partly
            // transparent panel and 0x2E a faint white border.
            Resources["PanelBackgroundBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xD10F161D) };
            Resources["PanelBorderBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x2EFFFFFF) };
            Resources["AccentBlueBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF1F3A4E) };
            Resources["AccentTealBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF2E5A78) };
            Resources["AccentRedBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF4A2E36) };

            Resources["StarGeometry"] = StreamGeometry.Parse("M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1-4.4-4.3 6.1-.9z");

            // A FuncTemplate builds a new StackPanel for each items control that uses it, spaced 8
            // pixels apart.
            Resources["DetailItemsPanel"] = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });
        }
    }
}
