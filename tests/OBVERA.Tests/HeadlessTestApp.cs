using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(OBVERA.Tests.HeadlessTestApp))]

namespace OBVERA.Tests;

/// <summary>
/// The application [AvaloniaFact] tests run in: headless, with a theme so windows show their content.
/// </summary>
public class HeadlessTestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
