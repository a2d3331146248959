/*
 * Builds the Avalonia data template that renders each PluginSettingsSection: a header with a title
 * and an optional description, above a card that shows the section's view model. Its bindings go
 * by property name, so the section must expose Title, Description, ViewModel and PluginLabel.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;

using CommunityToolkit.Mvvm.Input;

using OBVERA.UserInterface;
using OBVERA.LocalTools;

namespace OBVERA.Plugins.Settings;

public partial class SettingsView : UserControl
{
	/// <summary>
	/// Both factory arguments are ignored, so the bindings resolve against the DataContext of the
	/// control the template is applied to.
	/// </summary>
	internal static readonly FuncDataTemplate<PluginSettingsSection> SectionTemplate = new((_, _) =>
	{
		var title = new TextBlock();
		title.Classes.Add("h2");
		title.Bind(TextBlock.TextProperty, new Binding("Title"));

		var description = new TextBlock();
		description.Classes.Add("lead");
		description.Bind(TextBlock.TextProperty, new Binding("Description"));
		// Hides the description line when Description is null or empty, so an empty lead line
		// takes no space.
		description.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = StringConverters.IsNotNullOrEmpty });

		var header = new StackPanel();
		header.Children.Add(title);
		header.Children.Add(description);

		var content = new ContentControl();
		content.Bind(ContentControl.ContentProperty, new Binding("ViewModel"));

		var card = new Border { Child = content };
		card.Classes.Add("card");

		var section = new StackPanel { Spacing = 18d };
		section.Classes.Add("section");
		// For a PluginLabel of "git", Tag becomes "plugin:git".
		section.Bind(Control.TagProperty, new Binding("PluginLabel") { StringFormat = "plugin:{0}" });
		section.Children.Add(header);
		section.Children.Add(card);
		return section;
	});
}

internal sealed record InstalledPluginRow(string Label, string Version);
