/*
 * Builds one inbox row in code as a control tree and binds every changing part to the row's view
 * model. Texts, colors, the icon, the progress value and the commands use plain path bindings, so
 * they resolve against the row's inherited DataContext. Theme brushes come from resource lookups
 * that keep updating. Each action is always present in the tree, and the view model shows or hides
 * it by state flags, so one card fits every row state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace OBVERA.Plugins.Inbox;

public partial class InboxView : UserControl
{
  // One inbox row: title, file name, stage pills and age on top; status icon,
  // status text and the actions that fit the row's state below.
  private static Control BuildRowCard()
  {
    var card = new Border
    {
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(10),
      Padding = new Thickness(14, 12, 14, 12),
    };
    // The background follows the Surface resource as it changes, while the border brush comes from
    // the view model.
    BindResource(card, Border.BackgroundProperty, "Surface");
    BindTo(card, Border.BorderBrushProperty, nameof(InboxRowViewModel.BorderColor));

    var rows = new StackPanel { Spacing = 10 };
    card.Child = rows;

    // Header: names on the left, stage pills, age on the right.
    var header = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("*,Auto,80"),
      ColumnSpacing = 12,
    };
    // Columns give the names all width left over, the stage pills only what they need, and the age
    // a fixed 80 pixels.
    rows.Children.Add(header);

    var names = new StackPanel();
    header.Children.Add(names);

    var title = new TextBlock
    {
      FontSize = 13,
      FontWeight = FontWeight.SemiBold,
      TextTrimming = TextTrimming.CharacterEllipsis,
    };
    // The names sit in the star column, which shrinks first, so a long title is cut with an
    // ellipsis rather than pushing the pills and age aside.
    BindTo(title, TextBlock.TextProperty, nameof(InboxRowViewModel.SongName));
    BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");
    names.Children.Add(title);

    var fileName = new TextBlock
    {
      FontSize = 12,
      FontFamily = new FontFamily("Consolas"),
      TextTrimming = TextTrimming.CharacterEllipsis,
    };
    BindTo(fileName, TextBlock.TextProperty, nameof(InboxRowViewModel.FileName));
    BindResource(fileName, TextBlock.ForegroundProperty, "TextDim");
    names.Children.Add(fileName);

    // The panel and item templates are shared static templates of this class, and each item is one
    // entry of the row's Stages collection.
    var stages = new ItemsControl
    {
      VerticalAlignment = VerticalAlignment.Center,
      ItemsPanel = StagePillsPanelTemplate,
      ItemTemplate = StagePillTemplate,
    };
    Grid.SetColumn(stages, 1);
    BindTo(stages, ItemsControl.ItemsSourceProperty, nameof(InboxRowViewModel.Stages));
    header.Children.Add(stages);

    var age = new TextBlock
    {
      FontSize = 12,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // With a fixed width and right alignment, ages line up in one column down the list.
    Grid.SetColumn(age, 2);
    BindTo(age, TextBlock.TextProperty, nameof(InboxRowViewModel.TimeText));
    BindResource(age, TextBlock.ForegroundProperty, "TextDim");
    header.Children.Add(age);

    // Status line: icon, text, actions.
    var status = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
      ColumnSpacing = 8,
    };
    rows.Children.Add(status);

    // The geometry is scaled uniformly into 14 by 14. No Fill is set, so only the stroke, colored
    // by NoteColor, draws the icon.
    var icon = new Path
    {
      Width = 14,
      Height = 14,
      Stretch = Stretch.Uniform,
      VerticalAlignment = VerticalAlignment.Center,
      StrokeThickness = 2,
      StrokeLineCap = PenLineCap.Round,
      StrokeJoin = PenLineJoin.Round,
    };
    BindTo(icon, Path.DataProperty, nameof(InboxRowViewModel.NoteIcon));
    BindTo(icon, Shape.StrokeProperty, nameof(InboxRowViewModel.NoteColor));
    status.Children.Add(icon);

    // The note wraps inside the star column, so a long message makes the row taller instead of
    // being clipped.
    var statusText = new TextBlock
    {
      FontSize = 12,
      TextWrapping = TextWrapping.Wrap,
      VerticalAlignment = VerticalAlignment.Center,
    };
    Grid.SetColumn(statusText, 1);
    BindTo(statusText, TextBlock.TextProperty, nameof(InboxRowViewModel.Note));
    BindResource(statusText, TextBlock.ForegroundProperty, "TextSecondary");
    status.Children.Add(statusText);

    // The actions column is sized to its content, and a hidden child takes no room, so the status
    // text gets the space that hidden actions leave free.
    var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    Grid.SetColumn(actions, 2);
    status.Children.Add(actions);

    // Choices offered when the download clashes with a file already filed.
    var conflict = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    // One flag shows or hides all three conflict choices together.
    BindTo(conflict, Visual.IsVisibleProperty, nameof(InboxRowViewModel.ShowDecision));
    actions.Children.Add(conflict);

    conflict.Children.Add(SmallButton("Skip", nameof(InboxRowViewModel.SkipCommand), null,
      "Leave the download where it is"));
    conflict.Children.Add(SmallButton("Keep Both", nameof(InboxRowViewModel.KeepBothCommand), null,
      "File it next to the one you have"));

    // Replace is marked as the main choice with the Accent background and white, semibold text.
    var replace = SmallButton("Replace, Archive Old", nameof(InboxRowViewModel.ReplaceCommand), null,
      "Keep the old file as a .org backup and file this one in its place");
    BindResource(replace, Button.BackgroundProperty, "Accent");
    replace.Foreground = Brushes.White;
    replace.FontWeight = FontWeight.SemiBold;
    conflict.Children.Add(replace);

    // The 0 to 100 range matches ProgressPercent. MinHeight is set as well, because a larger
    // minimum height would override Height.
    var progress = new ProgressBar
    {
      Width = 180,
      Height = 4,
      MinHeight = 4,
      Minimum = 0,
      Maximum = 100,
      VerticalAlignment = VerticalAlignment.Center,
    };
    BindTo(progress, ProgressBar.ValueProperty, nameof(InboxRowViewModel.ProgressPercent));
    BindTo(progress, Visual.IsVisibleProperty, nameof(InboxRowViewModel.ShowProgress));
    actions.Children.Add(progress);

    actions.Children.Add(SmallButton("Retry", nameof(InboxRowViewModel.RetryCommand),
      nameof(InboxRowViewModel.ShowRetry), null));

    // Content is passed as null so the label is not fixed here and comes from OpenLocationText.
    var openFolder = SmallButton(null, nameof(InboxRowViewModel.OpenLocationCommand),
      nameof(InboxRowViewModel.ShowOpenLocation), "Open the folder this file is in");
    BindTo(openFolder, ContentControl.ContentProperty, nameof(InboxRowViewModel.OpenLocationText));
    actions.Children.Add(openFolder);

    actions.Children.Add(SmallButton("Show in Song Manager", nameof(InboxRowViewModel.ShowInSongManagerCommand),
      nameof(InboxRowViewModel.ShowInLibrary), null));

    actions.Children.Add(SmallButton("Undo Replace", nameof(InboxRowViewModel.UndoReplaceCommand),
      nameof(InboxRowViewModel.ShowUndo), "Put the old version back from its .org backup"));

    return card;
  }

  /// <summary>
  /// Null arguments skip the matching step, so a button can have no fixed label, always stay
  /// visible, or have no tooltip. Every button gets the small style class.
  /// </summary>
  private static Button SmallButton(string? content, string commandPath, string? visiblePath, string? tip)
  {
    var button = new Button();
    button.Classes.Add("small");
    if (content != null)
      button.Content = content;
    BindTo(button, Button.CommandProperty, commandPath);
    if (visiblePath != null)
      BindTo(button, Visual.IsVisibleProperty, visiblePath);
    if (tip != null)
      ToolTip.SetTip(button, tip);
    return button;
  }

  /// <summary>
  /// A Binding with a path and no source reads from the control's DataContext.
  /// </summary>
  private static void BindTo(Control control, AvaloniaProperty property, string path) =>
    control.Bind(property, new Binding(path));

  /// <summary>
  /// The value is taken from the resource observable, so the property changes when the resource
  /// found under that key changes.
  /// </summary>
  private static void BindResource(Control control, AvaloniaProperty property, string key) =>
    control.Bind(property, control.GetResourceObservable(key));
}
