using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.UserInterface;
using RalvoVo;

namespace OBVERA.Tests.App;

public class PluginLoadingTests
{
    // A plug-in assembly of one IPlugin and its page view model, compiled here.
    private static string CompilePlugin(string folder, string fileName, string label, int order)
    {
        string assemblyName = Path.GetFileNameWithoutExtension(fileName);
        string source = $$"""
            public sealed class PageViewModel { }
            public sealed class Plugin : OBVERA.UserInterface.IPlugin
            {
                public string Label => "{{label}}";
                public string IconKey => "List";
                public System.Type ViewModelType => typeof(PageViewModel);
                public int Order => {{order}};
            }
            """;
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create(assemblyName, [CSharpSyntaxTree.ParseText(source)], references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        string path = Path.Combine(folder, fileName);
        var result = compilation.Emit(path);
        Assert.True(result.Success, string.Join("\n", result.Diagnostics));
        return path;
    }

    [Fact]
    public void LoadsPluginsFromTheProgramFolderInOrderAndRefusesADuplicateLabel()
    {
        // The program scans its own folder; names are new per run, as an assembly loads once.
        string folder = AppContext.BaseDirectory;
        string run = Guid.NewGuid().ToString("N")[..8];
        string[] dlls =
        [
            CompilePlugin(folder, $"T{run}.OBVERA.Plugins.Late.dll", "Late " + run, 5),
            CompilePlugin(folder, $"T{run}.OBVERA.Plugins.Early.dll", "Early " + run, 1),
            CompilePlugin(folder, $"T{run}.OBVERA.Plugins.Copy.dll", "Early " + run, 3),
        ];
        try
        {
            var services = new ServiceCollection();
            services.LoadPluginDependencies();
            using var provider = services.BuildServiceProvider();

            var plugins = provider.GetRequiredService<IReadOnlyList<IPlugin>>()
                .Where(p => p.Label.EndsWith(run)).ToList();
            Assert.Equal(["Early " + run, "Late " + run], plugins.Select(p => p.Label));
            Assert.True(plugins[0].Order < plugins[1].Order);
            // Each page's view model comes from the services.
            Assert.NotNull(provider.GetRequiredService(plugins[1].ViewModelType));
            Assert.Contains(PluginLoadReport.Problems, p => p.Contains($"'Early {run}' is already loaded"));
        }
        finally
        {
            foreach (string dll in dlls)
                File.Delete(dll);
        }
    }
}
