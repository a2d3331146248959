/*
 * Builds the song detail panel's resource dictionary in code so its markup can look up converters,
 * brushes, the star shape and item templates by key. The constructor fills the resources first and
 * only then loads the markup. The item templates come from builder methods, each given a shared
 * service provider that exposes this view as its root, resource parent and name scope.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using OBVERA.Core.Entities;
using OBVERA.UserInterface.Converters;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.UserInterface.Controls
{
    public partial class SongDetailPanelView : UserControl
    {
        /// <summary>
        /// Resources are added before InitializeComponent so the markup finds these keys when it
        /// loads.
        /// </summary>
        public SongDetailPanelView()
        {
            AddResources();
            InitializeComponent();
        }

        /// <summary>The rating star, also drawn by the song grid's rating cells.</summary>
        public static readonly Geometry StarGeometry = StreamGeometry.Parse("M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1-4.4-4.3 6.1-.9z");

        private void AddResources()
        {
            Resources["IssueSeverityToBrushConverter"] = new IssueSeverityToBrushConverter();
            Resources["NonZeroConverter"] = new NonZeroConverter();
            Resources["ArrangementLetterBrushConverter"] = new ArrangementLetterBrushConverter();
            Resources["TuningFamilyBrushConverter"] = new TuningFamilyBrushConverter();
            Resources["RatingStarBrushConverter"] = new RatingStarBrushConverter();

            // Color.FromUInt32 reads ARGB with alpha in the high byte, so this background and the
            // border below are translucent while the accent brushes are opaque.
            Resources["PanelBackgroundBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xD10F161D) };
            Resources["PanelBorderBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0x2EFFFFFF) };
            Resources["AccentBlueBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF1F3A4E) };
            Resources["AccentTealBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF2E5A78) };
            Resources["AccentRedBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF4A2E36) };

            Resources["StarGeometry"] = StarGeometry;

            // Each use of this template makes a new vertical StackPanel with 8 units between
            // items.
            Resources["DetailItemsPanel"] = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });

            // The item templates come from the builders, each handed this view as its root.
            var services = new TemplateServices(this);
            Resources["TagWrapPanel"] = new FuncTemplate<Panel?>(() => (Panel)TagOptionViewBuilder.BuildTagWrapPanel(services));
            Resources["ArrangementCardTemplate"] = new FuncDataTemplate<ArrangementCard>((_, _) => (Control)TemplateBuilder.BuildArrangementCard(services));
            Resources["TagChipTemplate"] = new FuncDataTemplate<string>((_, _) => (Control)TagOptionViewBuilder.BuildTagChip(services));
            Resources["TagOptionTemplate"] = new FuncDataTemplate<TagOption>((_, _) => (Control)TagOptionViewBuilder.BuildTagOptionButton(services));
            Resources["IssueChipTemplate"] = new FuncDataTemplate<SongIssueInfo>((_, _) => (Control)TemplateBuilder.BuildIssueChip(services));
        }

        /// <summary>
        /// What the builders ask of their service provider: this view as the root object, the
        /// parent stack for static resource lookups, and the view's name scope for element names.
        /// </summary>
        private sealed class TemplateServices(SongDetailPanelView view)
            : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
        {
            public object RootObject => view;
            public object IntermediateRootObject => view;
            /// <summary>
            /// The parent stack holds only the view, so static resource lookups start at this
            /// view's Resources.
            /// </summary>
            public IEnumerable<object> Parents => [view];

            /// <summary>
            /// A name scope request gets the view's scope; a request for any interface this class
            /// implements gets the provider itself; anything else gets null.
            /// </summary>
            public object? GetService(Type serviceType) =>
                serviceType == typeof(INameScope) ? NameScope.GetNameScope(view)
                : serviceType.IsInstanceOfType(this) ? this
                : null;
        }
    }
}
