using OBVERA.LocalTools;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>Identifies an existing list an item can be added to.</summary>
public sealed record SmartListTargetChoice(ProfileListType Type, string Name);
