using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace OBVERA.Plugins.Inbox;

/// <summary>
/// The Download Repair tab: a header with the watch switch and folder
/// actions, today's counters, the list of arrived files, and the rules
/// every new file goes through.
/// </summary>
public partial class InboxView : UserControl
{
	/// <summary>
	/// Rows: the header and tiles size to their content, and the body takes the rest of the height.
	/// </summary>
	private void InitializeComponent()
	{
		AddStyles();

		Control header = BuildHeader();
		Grid.SetRow(header, 0);

		Control tiles = BuildTiles();
		Grid.SetRow(tiles, 1);

		Control body = BuildBody();
		Grid.SetRow(body, 2);

		Content = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,Auto,*"),
			Margin = new Thickness(24),
			RowSpacing = 18,
			Children = { header, tiles, body }
		};
	}

	private void AddStyles()
	{
		// Styles are added before any control is built, so the classes used below resolve as the
		// controls attach.
		Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
		{
			Setters =
			{
				new Setter(Border.BackgroundProperty, Resource("Surface")),
				new Setter(Border.BorderBrushProperty, Resource("BorderSubtle")),
				new Setter(Border.BorderThicknessProperty, new Thickness(1)),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(10))
			}
		});

		Styles.Add(new Style(x => x.OfType<Border>().Class("tileIcon"))
		{
			Setters =
			{
				new Setter(Layoutable.WidthProperty, 36d),
				new Setter(Layoutable.HeightProperty, 36d),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
				new Setter(Border.BackgroundProperty, Resource("SurfaceRaised"))
			}
		});

		Styles.Add(new Style(x => x.OfType<Path>().Class("tileIcon"))
		{
			Setters =
			{
				new Setter(Shape.StrokeProperty, Resource("AccentText")),
				new Setter(Shape.StrokeThicknessProperty, 1.8),
				new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
				new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
				new Setter(Layoutable.WidthProperty, 18d),
				new Setter(Layoutable.HeightProperty, 18d),
				new Setter(Shape.StretchProperty, Stretch.Uniform),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
				new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
			}
		});

		Styles.Add(new Style(x => x.OfType<TextBlock>().Class("tileCount"))
		{
			Setters =
			{
				new Setter(TextBlock.FontSizeProperty, 22d),
				new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
				new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary"))
			}
		});

		Styles.Add(new Style(x => x.OfType<TextBlock>().Class("tileLabel"))
		{
			Setters =
			{
				new Setter(TextBlock.FontSizeProperty, 12d),
				new Setter(TextBlock.ForegroundProperty, Resource("TextMuted"))
			}
		});

		Styles.Add(new Style(x => x.OfType<Button>().Class("small"))
		{
			Setters =
			{
				new Setter(Layoutable.HeightProperty, 28d),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0)),
				new Setter(TemplatedControl.FontSizeProperty, 12d),
				new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
			}
		});

		Styles.Add(new Style(x => x.OfType<Border>().Class("stepNumber"))
		{
			Setters =
			{
				new Setter(Layoutable.WidthProperty, 22d),
				new Setter(Layoutable.HeightProperty, 22d),
				new Setter(Border.CornerRadiusProperty, new CornerRadius(11)),
				new Setter(Border.BackgroundProperty, Resource("Selection")),
				new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)
			}
		});

		// Centres the badge number inside its 22-pixel circle; the radius of 11 is half that size.
		Styles.Add(new Style(x => x.OfType<Border>().Class("stepNumber").Child().OfType<TextBlock>())
		{
			Setters =
			{
				new Setter(TextBlock.FontSizeProperty, 12d),
				new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
				new Setter(TextBlock.ForegroundProperty, Resource("AccentText")),
				new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
				new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
			}
		});

		Styles.Add(new Style(x => x.OfType<TextBlock>().Class("stepTitle"))
		{
			Setters =
			{
				new Setter(TextBlock.FontSizeProperty, 13d),
				new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary"))
			}
		});

		Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
		{
			Setters =
			{
				new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
				new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
				new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
				new Setter(Layoutable.MinHeightProperty, 0d),
				new Setter(TemplatedControl.FontSizeProperty, 12d),
				new Setter(TemplatedControl.ForegroundProperty, Resource("AccentText")),
				new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))
			}
		});

		Styles.Add(new Style(x => x.OfType<CheckBox>().Class("preset"))
		{
			Setters =
			{
				new Setter(TemplatedControl.FontSizeProperty, 12d),
				new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondary")),
				new Setter(Layoutable.MinHeightProperty, 24d)
			}
		});
	}

	private Control BuildHeader()
	{
		TextBlock title = new TextBlock
		{
			Text = "Download Repair",
			FontSize = 22,
			FontWeight = FontWeight.Bold
		};
		BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");

		TextBlock noFolder = new TextBlock
		{
			Text = "No downloads folder yet.",
			FontSize = 13,
			VerticalAlignment = VerticalAlignment.Center
		};
		BindResource(noFolder, TextBlock.ForegroundProperty, "TextMuted");

		Button chooseFolder = new Button { Content = "Choose folder", Classes = { "link" } };
		// Commands and values bind by name to the DataContext, the InboxViewModel the view locator
		// sets; a misspelled path fails without a compile error.
		chooseFolder.Bind(Button.CommandProperty, new Binding("ChooseFolderCommand"));
		ToolTip.SetTip(chooseFolder, "Pick the folder your browser saves downloads to");

		Button openSettings = new Button { Content = "Open Settings", Classes = { "link" } };
		openSettings.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));

		StackPanel missingFolder = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			Children = { noFolder, chooseFolder, openSettings }
		};
		// The missing-folder row and the watching line are bound to HasDownloadsFolder with
		// opposite signs, so only one of them shows at a time.
		missingFolder.Bind(Visual.IsVisibleProperty, new Binding("!HasFolders"));

		Run folder = new Run
		{
			FontFamily = new FontFamily("Consolas"),
			FontSize = 12
		};
		folder.Bind(Run.TextProperty, new Binding("WatchedFolders"));
		BindResource(folder, TextElement.ForegroundProperty, "TextSecondary");

		TextBlock watching = new TextBlock
		{
			FontSize = 13,
			TextWrapping = TextWrapping.Wrap,
			Inlines = new InlineCollection
			{
				new Run("Watching "),
				folder,
				new Run(" for .psarc files")
			}
		};
		BindResource(watching, TextBlock.ForegroundProperty, "TextMuted");
		watching.Bind(Visual.IsVisibleProperty, new Binding("HasFolders"));

		TextBlock status = new TextBlock { FontSize = 12 };
		status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
		BindResource(status, TextBlock.ForegroundProperty, "AccentText");
		// The status line is hidden when the message is null or empty, so clearing StatusMessage
		// also removes the gap it would take.
		status.Bind(Visual.IsVisibleProperty, new Binding("StatusText")
		{
			Converter = StringConverters.IsNotNullOrEmpty
		});

		StackPanel titleBlock = new StackPanel
		{
			Spacing = 4,
			VerticalAlignment = VerticalAlignment.Center,
			Children = { title, missingFolder, watching, status }
		};

		ToggleSwitch autoRepair = new ToggleSwitch { VerticalAlignment = VerticalAlignment.Center };
		autoRepair.Bind(ToggleButton.IsCheckedProperty, new Binding("IsWatching"));
		// On and off content both bind to the same label, so the view model's text alone tells
		// which state the switch is in.
		autoRepair.Bind(ToggleSwitch.OnContentProperty, new Binding("WatchLabel"));
		autoRepair.Bind(ToggleSwitch.OffContentProperty, new Binding("WatchLabel"));
		ToolTip.SetTip(autoRepair, "Process new files as they land in the downloads folder");

		Border switchFrame = new Border
		{
			Height = 36,
			Padding = new Thickness(12, 0),
			CornerRadius = new CornerRadius(8),
			VerticalAlignment = VerticalAlignment.Center,
			BorderThickness = new Thickness(1),
			Child = autoRepair
		};
		BindResource(switchFrame, Border.BorderBrushProperty, "BorderStrong");
		Grid.SetColumn(switchFrame, 1);

		Button openFolder = new Button
		{
			Content = "Open downloads folder",
			Height = 36,
			Padding = new Thickness(14, 0),
			VerticalAlignment = VerticalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center
		};
		openFolder.Bind(Button.CommandProperty, new Binding("OpenDownloadsFolderCommand"));
		openFolder.Bind(InputElement.IsEnabledProperty, new Binding("HasFolders"));
		ToolTip.SetTip(openFolder, "Open the downloads folder in your file manager");
		Grid.SetColumn(openFolder, 2);

		Button processNow = new Button
		{
			Content = "Process Folder Now",
			Height = 36,
			Padding = new Thickness(14, 0),
			VerticalAlignment = VerticalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
			Foreground = Brushes.White,
			FontWeight = FontWeight.SemiBold
		};
		processNow.Bind(Button.CommandProperty, new Binding("ProcessFolderNowCommand"));
		BindResource(processNow, TemplatedControl.BackgroundProperty, "Accent");
		ToolTip.SetTip(processNow, "Run everything already in the downloads folder through Download Repair");
		Grid.SetColumn(processNow, 3);

		return new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
			ColumnSpacing = 16,
			Children = { titleBlock, switchFrame, openFolder, processNow }
		};
	}

	private Control BuildTiles()
	{
		// Four equal columns. Each tile but the last has a 12-pixel right margin, so the row has
		// gaps between tiles and none at the end.
		UniformGrid tiles = new UniformGrid { Columns = 4 };

		// The icon strings are SVG-style path data parsed by Geometry.Parse; a malformed one
		// throws when the tile is built.
		tiles.Children.Add(BuildTile("M4 13l2-8h12l2 8M4 13v6h16v-6M4 13h5l1 3h4l1-3h5",
			"ArrivedCount", "Arrived today", new Thickness(0, 0, 12, 0)));
		tiles.Children.Add(BuildTile("M14.7 6.3a4 4 0 0 0-5.4 5.4L3 18l3 3 6.3-6.3a4 4 0 0 0 5.4-5.4l-2.5 2.5-2.4-.6-.6-2.4z",
			"RepairedCount", "Repaired", new Thickness(0, 0, 12, 0)));
		tiles.Children.Add(BuildTile("M12 8v5M12 16h.01M10.3 3.9L2 18a2 2 0 0 0 1.7 3h16.6a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0z",
			"NeedsDecisionCount", "Need your call", new Thickness(0, 0, 12, 0)));
		tiles.Children.Add(BuildTile("M3 7h7l2 2h9v10H3z",
			"FiledCount", "Filed to dlc", new Thickness(0)));

		return tiles;
	}

	private static Border BuildTile(string icon, string countPath, string label, Thickness margin)
	{
		TextBlock count = new TextBlock { Classes = { "tileCount" } };
		count.Bind(TextBlock.TextProperty, new Binding(countPath));

		return new Border
		{
			Classes = { "card" },
			Padding = new Thickness(16, 14),
			Margin = margin,
			Child = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 12,
				Children =
				{
					new Border
					{
						Classes = { "tileIcon" },
						Child = new Path { Classes = { "tileIcon" }, Data = Geometry.Parse(icon) }
					},
					new StackPanel
					{
						Children =
						{
							count,
							new TextBlock { Classes = { "tileLabel" }, Text = label }
						}
					}
				}
			}
		};
	}

	private Control BuildBody()
	{
		Control rules = BuildRules();
		Grid.SetColumn(rules, 1);

		return new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,320"),
			ColumnSpacing = 20,
			Children = { BuildQueue(), rules }
		};
	}

	private Control BuildQueue()
	{
		TextBlock today = new TextBlock
		{
			Text = "Today",
			FontSize = 12,
			FontWeight = FontWeight.SemiBold,
			VerticalAlignment = VerticalAlignment.Center
		};
		BindResource(today, TextBlock.ForegroundProperty, "TextDim");

		StackPanel decideAll = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Children =
			{
				SmallButton("Skip All", "SkipAllCommand",
					"Leave every waiting download where it is"),
				SmallButton("Keep Both All", "KeepBothAllCommand",
					"File every waiting download next to the one you have"),
				SmallButton("Replace All", "ReplaceAllCommand",
					"Replace every waiting file. Each old one is kept as a .org backup.")
			}
		};
		// The bulk decision buttons are shown only while some row is waiting on a decision.
		decideAll.Bind(Visual.IsVisibleProperty, new Binding("ShowBulk"));

		Button clearFinished = new Button
		{
			Content = "Clear Finished",
			Classes = { "small" },
			Background = Brushes.Transparent
		};
		clearFinished.Bind(Button.CommandProperty, new Binding("ClearFinishedCommand"));
		clearFinished.Bind(Visual.IsVisibleProperty, new Binding("HasFinished"));
		BindResource(clearFinished, TemplatedControl.ForegroundProperty, "AccentText");

		StackPanel actions = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Children = { decideAll, clearFinished }
		};
		Grid.SetColumn(actions, 1);

		Grid toolbar = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Children = { today, actions }
		};

		TextBlock empty = new TextBlock
		{
			Text = "Nothing has arrived yet today. New .psarc files in the downloads folder show up here.",
			FontSize = 13,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 0, 0)
		};
		BindResource(empty, TextBlock.ForegroundProperty, "TextDim");
		// The empty text and the list share one Panel; the text is shown only while Rows is empty.
		empty.Bind(Visual.IsVisibleProperty, new Binding("!HasRows"));

		ItemsControl rows = new ItemsControl
		{
			ItemsPanel = new FuncTemplate<Panel?>(BuildTemplatePanel),
			ItemTemplate = new FuncDataTemplate<InboxRowViewModel>((_, _) => BuildRowCard())
		};
		rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));

		Panel list = new Panel
		{
			Children = { empty, new ScrollViewer { Content = rows } }
		};
		Grid.SetRow(list, 1);

		return new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,*"),
			RowSpacing = 10,
			Children = { toolbar, list }
		};
	}

	private static Button SmallButton(string text, string commandPath, string tip)
	{
		Button button = new Button { Content = text, Classes = { "small" } };
		button.Bind(Button.CommandProperty, new Binding(commandPath));
		ToolTip.SetTip(button, tip);
		return button;
	}

	private Control BuildRules()
	{
		TextBlock heading = new TextBlock
		{
			Text = "When a new file arrives",
			FontSize = 14,
			FontWeight = FontWeight.Bold
		};
		BindResource(heading, TextBlock.ForegroundProperty, "TextPrimary");

		TextBlock footer = new TextBlock
		{
			Margin = new Thickness(4, 0),
			FontSize = 12,
			LineHeight = 18,
			TextWrapping = TextWrapping.Wrap,
			Text = "Nothing is deleted except a download that's byte-for-byte a file you already have. " +
				"A replaced file is kept as a .org backup, and files OBVERA can't read go to Quarantine."
		};
		BindResource(footer, TextBlock.ForegroundProperty, "TextDim");

		return new ScrollViewer
		{
			Content = new StackPanel
			{
				Spacing = 14,
				Children =
				{
					new Border
					{
						Classes = { "card" },
						Padding = new Thickness(16),
						Child = new StackPanel
						{
							Spacing = 14,
							Children =
							{
								heading,
								BuildStep("1", BuildRepairStep()),
								BuildStep("2", BuildCompareStep()),
								BuildStep("3", BuildOlderVersionStep()),
								BuildStep("4", BuildFilingStep()),
								BuildQuarantineOption()
							}
						}
					},
					footer
				}
			}
		};
	}

	private static Grid BuildStep(string number, Control content)
	{
		Border badge = new Border
		{
			Classes = { "stepNumber" },
			Child = new TextBlock { Text = number }
		};
		Grid.SetColumn(content, 1);

		return new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("22,*"),
			ColumnSpacing = 12,
			Children = { badge, content }
		};
	}

	private static Control BuildRepairStep()
	{
		CheckBox runPreset = new CheckBox { Content = "Run a repair preset", FontSize = 13 };
		runPreset.Bind(ToggleButton.IsCheckedProperty, new Binding("RepairOnArrival"));
		BindResource(runPreset, TemplatedControl.ForegroundProperty, "TextPrimary");

		// Enabled only while Normalize volume is checked, so it can't be changed when volume
		// normalization is off.
		CheckBox toolkitOnly = PresetCheckBox("Only for RSTK-built charts", "VolumeFixToolkitOnly");
		toolkitOnly.Margin = new Thickness(20, 0, 0, 0);
		toolkitOnly.Bind(InputElement.IsEnabledProperty, new Binding("FixVolume"));

		// Limits the value to 0.5–4.5 in steps of 0.1, shown with one decimal.
		NumericUpDown scrollSpeed = new NumericUpDown
		{
			Minimum = 0.5m,
			Maximum = 4.5m,
			Increment = 0.1m,
			FormatString = "0.0",
			Width = 110,
			VerticalAlignment = VerticalAlignment.Center
		};
		scrollSpeed.Bind(NumericUpDown.ValueProperty, new Binding("ScrollSpeed"));
		ToolTip.SetTip(scrollSpeed, "Rocksmith's default is 1.3. Changing it turns the option on.");

		StackPanel presets = new StackPanel
		{
			Spacing = 0,
			Margin = new Thickness(4, 0, 0, 0),
			Children =
			{
				PresetCheckBox("Add dynamic difficulty", "AddDd"),
				PresetCheckBox("Fix App ID", "FixAppId"),
				PresetCheckBox("Keep play stats (arrangement IDs)", "PreserveStats"),
				PresetCheckBox("Fix arrangement names", "FixArrangements"),
				PresetCheckBox("Fix bass tuning", "FixBassTuning"),
				PresetCheckBox("Fix ER bass flags", "FixErBassFlags"),
				PresetCheckBox("Normalize volume", "FixVolume"),
				toolkitOnly,
				new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 8,
					Children = { PresetCheckBox("Set scroll speed", "AdjustScrollSpeed"), scrollSpeed }
				}
			}
		};
		// Turning off the repair preset disables every preset box, including the scroll speed one,
		// but does not clear their values.
		presets.Bind(InputElement.IsEnabledProperty, new Binding("RepairOnArrival"));

		TextBlock note = new TextBlock
		{
			Text = "Every repair also bumps the toolkit version.",
			FontSize = 11,
			TextWrapping = TextWrapping.Wrap
		};
		BindResource(note, TextBlock.ForegroundProperty, "TextDim");

		return new StackPanel
		{
			Spacing = 4,
			Children = { runPreset, presets, note }
		};
	}

	private static Control BuildCompareStep()
	{
		TextBlock details = new TextBlock
		{
			Text = "An identical copy is removed. The same or a newer version by the same charter goes to Duplicates. " +
				"Another charter's version asks you.",
			FontSize = 12,
			TextWrapping = TextWrapping.Wrap
		};
		BindResource(details, TextBlock.ForegroundProperty, "TextMuted");

		return new StackPanel
		{
			Spacing = 4,
			Children =
			{
				new TextBlock { Classes = { "stepTitle" }, Text = "Compare with your library" },
				details
			}
		};
	}

	private static Control BuildOlderVersionStep()
	{
		ComboBox choice = new ComboBox
		{
			HorizontalAlignment = HorizontalAlignment.Stretch,
			FontSize = 12
		};
		choice.Bind(ItemsControl.ItemsSourceProperty, new Binding("OlderVersionOptions"));
		choice.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("OlderVersionIndex"));

		return new StackPanel
		{
			Spacing = 6,
			Children =
			{
				new TextBlock { Classes = { "stepTitle" }, Text = "If you already have an older version" },
				choice
			}
		};
	}

	private static Control BuildFilingStep()
	{
		TextBox pattern = new TextBox
		{
			PlaceholderText = "<artist>",
			FontSize = 12,
			FontFamily = new FontFamily("Consolas")
		};
		// Written back only on lost focus, so the folder preview does not change on every
		// keystroke of a half-typed pattern.
		pattern.Bind(TextBox.TextProperty, new Binding("SubfolderTemplate")
		{
			UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
		});

		TextBlock preview = new TextBlock
		{
			FontSize = 11,
			TextWrapping = TextWrapping.Wrap
		};
		preview.Bind(TextBlock.TextProperty, new Binding("TemplateHint"));
		BindResource(preview, TextBlock.ForegroundProperty, "TextDim");

		return new StackPanel
		{
			Spacing = 6,
			Children =
			{
				new TextBlock { Classes = { "stepTitle" }, Text = "Move it into dlc\\" },
				pattern,
				preview
			}
		};
	}

	private static Control BuildQuarantineOption()
	{
		CheckBox quarantine = new CheckBox
		{
			Content = "Move files OBVERA can't read to Quarantine",
			FontSize = 12
		};
		quarantine.Bind(ToggleButton.IsCheckedProperty, new Binding("QuarantineUnreadable"));
		BindResource(quarantine, TemplatedControl.ForegroundProperty, "TextSecondary");
		return quarantine;
	}

	private static CheckBox PresetCheckBox(string text, string path)
	{
		CheckBox box = new CheckBox { Content = text, Classes = { "preset" } };
		box.Bind(ToggleButton.IsCheckedProperty, new Binding(path));
		return box;
	}

	/// <summary>
	/// Resources are looked up dynamically, so brushes follow a theme change without the view being
	/// rebuilt.
	/// </summary>
	private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

	private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
	{
		target.Bind(property, Resource(key));
	}
}
