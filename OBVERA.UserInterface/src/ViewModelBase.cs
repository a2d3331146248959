/*
 * Base view model that adds change notification and loads files from the Assets folder of the
 * assembly defining the runtime subclass.
 */
using System;
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.UserInterface;

public class ViewModelBase : ObservableObject
{
    protected Stream? LoadAsset(string assetName)
    {
        // GetType() resolves the concrete subclass, so a view model in another assembly loads that
        // assembly's assets.
        Assembly? assembly = GetType().Assembly;
        Uri uri = new($"avares://{assembly.GetName().Name}/Assets/{assetName}");
        return Avalonia.Platform.AssetLoader.Open(uri);
    }
}
