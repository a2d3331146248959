using System;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace OBVERA.UserInterface;

/// <summary>
/// A feature module shown as a nav-rail entry.
/// </summary>
public interface IPlugin
{
	/// <summary>
	/// Nav-rail tab label.
	/// </summary>
	string Label { get; }

	/// <summary>
	/// Optional description. Empty by default.
	/// </summary>
	string Description => "";

	/// <summary>
	/// A geometry resource key.
	/// </summary>
	string IconKey { get; }

	/// <summary>
	/// Optional, plugin version.
	/// </summary>
	string Version
	{
		// The informational version, taken before any '+', is preferred; "1.2.0+abc" gives
		// "1.2.0".
		get
		{
			var raw = GetType().Assembly
				.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
				// Strip the SourceLink commit hash
				.Split('+')[0];
			// Otherwise the three-part assembly version is used, and "0.0.0" if even that is
			// missing.
			return raw ?? GetType().Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
		}
	}

	/// <summary>
	/// The icon, resolved from <see cref="IconKey"/>.
	/// </summary>
	StreamGeometry Icon =>
		Application.Current?.TryFindResource(IconKey, out var value) == true &&
		value is StreamGeometry geometry
			? geometry
			// A missing, or non-geometry key still gets a render, not a crash.
			: new StreamGeometry();

	/// <summary>
	/// The plugin's view model type.
	/// </summary>
	Type ViewModelType { get; }

	/// <summary>
	/// Position in the rail.
	/// </summary>
	int Order { get; }
}

/// <summary>
/// An optional extension of <see cref="IPlugin"/> for a plugin that also has a
/// settings view.
/// </summary>
public interface IPluginSettings
{
    /// <summary>
    /// The settings view model type.
    /// </summary>
    Type SettingsViewModelType { get; }

    /// <summary>
    /// A type implementing both interfaces is titled with its label; any other uses its type name.
    /// </summary>
    string SettingsTitle => (this as IPlugin)?.Label ?? GetType().Name;
    string SettingsDescription => "";
}
