using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>A selectable profile, by display name and path.</summary>
public sealed record SmartListProfileChoice(string Name, string Path);
