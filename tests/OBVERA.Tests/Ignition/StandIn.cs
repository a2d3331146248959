using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using IgnitionServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Ignition;
using RalvoVo;

namespace OBVERA.Tests.Ignition;

/// <summary>
/// The Ignition stand-in server on a free loopback port, with the program's Ignition address setting
/// pointed at it before anything reads it; each test starts it with its own data and gets the
/// Ignition services from the program's own service registration.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    private static readonly int Port = FreePort();
    private readonly WebApplication _app;
    private readonly ServiceProvider _services;

    [ModuleInitializer]
    internal static void PointSettingAtStandIn() =>
        Environment.SetEnvironmentVariable(IgnitionSite.UrlVariable, $"http://127.0.0.1:{Port}/");

    public StandInData Data { get; }
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();
    public object Get(Type type) => _services.GetRequiredService(type);
    public ILoggingService Logger => Get<ILoggingService>();
    public IgnitionTokenStorage Tokens => Get<IgnitionTokenStorage>();
    public IgnitionApiClient Api => Get<IgnitionApiClient>();

    private StandIn(StandInData data)
    {
        Data = data;
        _app = IgnitionStandIn.Create(["--urls", $"http://127.0.0.1:{Port}"], data);
        var services = new ServiceCollection();
        services.AddCommonServices();
        services.AddSingleton(new OBVERA.Plugins.Ignition.IgnitionPlugin().ViewModelType);
        _services = services.BuildServiceProvider();
        Tokens.ClearToken();
    }

    public static async Task<StandIn> StartAsync(StandInData data)
    {
        var standIn = new StandIn(data);
        await standIn._app.StartAsync();
        return standIn;
    }

    /// <summary>The named client's pipeline, rate limit then a limit per attempt, with other limits.</summary>
    public static HttpClient Client(RateLimitingHandler limiter, TimeSpan attempt, string baseAddress)
    {
        limiter.InnerHandler = new AttemptTimeoutHandler(attempt) { InnerHandler = new SocketsHttpHandler() };
        return new HttpClient(limiter) { BaseAddress = new Uri(baseAddress), Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>Signs in with a code, the way the startup gate does.</summary>
    public async Task SignInAsync()
    {
        var device = Get<IgnitionAuthService>().Device;
        var offer = await device.StartAsync(CancellationToken.None);
        Assert.Equal(DeviceSignInResult.Success, await device.WaitForTokenAsync(offer!, CancellationToken.None));
    }

    public CatalogSyncService Catalog(string folder) => new(Api, Logger, Path.Combine(folder, "catalog.json"));

    public static StandInData Catalogue(params (int Id, string Artist, string Title, string Version)[] rows)
    {
        var data = new StandInData
        {
            Authors = [new NamedRef { Id = 1, Name = "charter" }],
            User = new StandInUser { Id = 1, Name = "player" },
        };
        foreach (var (id, artist, title, version) in rows)
        {
            var artistRef = data.Artists.Find(a => a.Name == artist);
            if (artistRef is null) data.Artists.Add(artistRef = new NamedRef { Id = data.Artists.Count + 1, Name = artist });
            data.Cdlcs.Add(new StandInCdlc
            {
                Id = id, Title = title, Artist = artistRef.Id, Album = "Album", Author = 1, Version = version,
                UpdatedAt = DateTimeOffset.UtcNow.AddDays(-1),
            });
        }
        return data;
    }

    public static Song Song(string artist, string title, string version, int? ignitionId = null) => new()
    {
        ArtistName = new NameSortPair(artist, artist),
        Title = new NameSortPair(title, title),
        AlbumName = new NameSortPair("Album", "Album"),
        PackageAuthor = "charter",
        VersionText = version,
        IgnitionId = ignitionId,
        DlcKey = (artist + title).Replace(" ", ""),
        FilePath = $"/dlc/{title}.psarc",
    };

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        Tokens.ClearToken();
        await _services.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
