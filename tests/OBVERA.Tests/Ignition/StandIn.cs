using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using IgnitionServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Ignition;

namespace OBVERA.Tests.Ignition;

/// <summary>
/// The Ignition stand-in server on a free loopback port, with the program's Ignition address setting
/// pointed at it before anything reads it; each test starts it with its own data.
/// </summary>
internal sealed class StandIn : IAsyncDisposable
{
    private static readonly int Port = FreePort();
    private readonly WebApplication _app;

    [ModuleInitializer]
    internal static void PointSettingAtStandIn() =>
        Environment.SetEnvironmentVariable(IgnitionSite.UrlVariable, $"http://127.0.0.1:{Port}/");

    public StandInData Data { get; }
    public ILoggingService Logger { get; } = new LoggingService(NullLoggerFactory.Instance);
    public IgnitionTokenStorage Tokens { get; } = new();
    public IgnitionApiClient Api { get; }

    private StandIn(StandInData data)
    {
        Data = data;
        _app = IgnitionStandIn.Create(["--urls", $"http://127.0.0.1:{Port}"], data);
        Tokens.ClearToken();
        Api = new IgnitionApiClient(Client(), Tokens.GetToken, Logger);
    }

    public static async Task<StandIn> StartAsync(StandInData data)
    {
        var standIn = new StandIn(data);
        await standIn._app.StartAsync();
        return standIn;
    }

    /// <summary>The named client's pipeline as the program registers it: rate limit, then a 30 s limit per attempt.</summary>
    public static HttpClient Client(RateLimitingHandler? limiter = null, TimeSpan? attempt = null, string? baseAddress = null)
    {
        var pipeline = limiter ?? new RateLimitingHandler();
        pipeline.InnerHandler = new AttemptTimeoutHandler(attempt ?? TimeSpan.FromSeconds(30)) { InnerHandler = new SocketsHttpHandler() };
        return new HttpClient(pipeline)
        {
            BaseAddress = new Uri(baseAddress ?? IgnitionSite.At("https://ignition4.example/api/v1/")),
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>Signs in with a code, the way the startup gate does.</summary>
    public async Task SignInAsync()
    {
        var device = new IgnitionAuthService(Tokens, Logger).Device;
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
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
