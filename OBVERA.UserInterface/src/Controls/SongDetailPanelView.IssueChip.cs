/*
 * Builds the control for one song issue: a small button chip showing a severity dot and title,
 * which opens a flyout with a header, body text and a repair hint when clicked. Every binding path
 * (Severity, Title, SeverityLabel, Body, IsResolvable) is resolved against the chip's data
 * context, so one builder serves whichever issue object the chip is bound to. Theme colors are
 * bound through GetResourceObservable rather than read once. The severity brush comes from one
 * converter, resolved through the service provider and shared by all three severity bindings.
 */
namespace OBVERA.UserInterface.Controls {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    
    
    public partial class SongDetailPanelView : UserControl {
        
        private partial class TemplateBuilder {
            
            /// <summary>
            /// Builds the chip button for one song issue, with a flyout holding its details.
            /// </summary>
            /// <param name="serviceProvider">Service provider used to resolve static resources.</param>
            /// <returns>The chip button.</returns>
            public static object BuildIssueChip(System.IServiceProvider serviceProvider) {
                // ProvideValue needs the serviceProvider handed to the builder; the cast throws if
                // the resource under that key is not an IValueConverter.
                var severityToBrush = (IValueConverter)new StaticResourceExtension("IssueSeverityToBrushConverter").ProvideValue(serviceProvider);
                
                var button = new Button {
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 0, 4, 4),
                    FontSize = 11,
                    CornerRadius = new CornerRadius(6, 6, 6, 6),
                };
                // Background, border and foreground are bound to resource observables instead of
                // assigned once, so a later change to those resources restyles chips that already
                // exist.
                button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable("SurfaceRaised"));
                button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable("BorderStrong"));
                button.BorderThickness = new Thickness(1, 1, 1, 1);
                button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable("TextSecondary"));
                ToolTip.SetTip(button, "Click for details");
                
                // Flyout header: severity dot, title and severity label
                var headerDot = new Ellipse {
                    Width = 9,
                    Height = 9,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The converter maps Severity to a brush; the same binding drives the severity
                // label's foreground and the chip dot, so all three colors always match.
                headerDot.Bind(Shape.FillProperty, new Binding("Severity") { Converter = severityToBrush });
                
                var headerTitle = new TextBlock();
                headerTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
                headerTitle.FontWeight = FontWeight.SemiBold;
                headerTitle.FontSize = 13;
                headerTitle.VerticalAlignment = VerticalAlignment.Center;
                
                var headerSeverity = new TextBlock();
                headerSeverity.Bind(TextBlock.TextProperty, new Binding("SeverityLabel"));
                headerSeverity.FontSize = 11;
                headerSeverity.VerticalAlignment = VerticalAlignment.Center;
                // Coloring the label with the dot's brush ties the word and the color to the same
                // Severity value.
                headerSeverity.Bind(TextBlock.ForegroundProperty, new Binding("Severity") { Converter = severityToBrush });
                
                var header = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                };
                header.Children.Add(headerDot);
                header.Children.Add(headerTitle);
                header.Children.Add(headerSeverity);
                
                // Flyout body text
                var body = new TextBlock();
                body.Bind(TextBlock.TextProperty, new Binding("Body"));
                body.TextWrapping = TextWrapping.Wrap;
                body.FontSize = 12;
                
                // Hint shown when the issue can be repaired
                var fixable = new TextBlock {
                    Text = "✓ Fixable with the Repair tool",
                    FontSize = 11,
                };
                fixable.Bind(TextBlock.ForegroundProperty, fixable.GetResourceObservable("Success"));
                // FallbackValue false keeps the repair hint hidden when IsResolvable cannot be
                // resolved, for example when the data context lacks that property or is null.
                fixable.Bind(Visual.IsVisibleProperty, new Binding("IsResolvable") { FallbackValue = false });
                
                // MaxWidth 300 caps the popup width, so the wrapping body text breaks onto new
                // lines instead of widening the flyout.
                var details = new StackPanel {
                    MaxWidth = 300,
                    Spacing = 6,
                };
                details.Children.Add(header);
                details.Children.Add(body);
                details.Children.Add(fixable);
                
                // Assigning Flyout makes a click on the button open this panel below the chip,
                // which matches the tooltip's wording.
                button.Flyout = new Flyout {
                    Placement = PlacementMode.Bottom,
                    Content = details,
                };
                
                // Chip content: severity dot and title
                var dot = new Ellipse {
                    Width = 8,
                    Height = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The chip repeats the header's dot and title at a smaller size (8 instead of 9),
                // giving a compact summary while details stay in the flyout.
                dot.Bind(Shape.FillProperty, new Binding("Severity") { Converter = severityToBrush });
                
                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.VerticalAlignment = VerticalAlignment.Center;
                
                var content = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                };
                content.Children.Add(dot);
                content.Children.Add(title);
                button.Content = content;
                
                // The return type is object, so callers must cast the result to Button to use it
                // as one.
                return button;
            }
        }
    }
}
