using OBVERA.UserInterface;

namespace OBVERA.Plugins.Duplicates;

// The DuplicatesPlugin class of DuplicatesPlugin.cs, which stays out of the build (see the csproj).
public class DuplicatesPlugin : IPlugin
{
    public string Label => "Duplicates";
    public string IconKey => "PairRegular";
    public Type ViewModelType => typeof(DuplicatesViewModel);
    public int Order => 1;
    public string Description => "Find and remove duplicate songs";
}
