using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IgnitionServer;
using OBVERA.Core;
using OBVERA.LocalTools.Ignition;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.Ignition;

/// <summary>The Ignition client and services against the stand-in server; one server port, so one at a time.</summary>
[Collection(nameof(StandIn))]
public class IgnitionServiceTests
{
    private static readonly (int, string, string, string)[] Rows =
    [
        (1, "Marrow Kings", "Bone Orchard", "3.0"),
        (2, "Marrow Kings", "Crown of Ash", "1.2"),
        (3, "Glass Harbour", "Mirror Season", "2.2"),
        (4, "Velvet Arc", "Neon Cathedral", "1.5"),
        (5, "Velvet Arc", "Paper Satellites", "2.0"),
    ];

    [Fact]
    public async Task DeviceSignInStoresAToken()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));

        await standIn.SignInAsync();

        Assert.False(string.IsNullOrEmpty(standIn.Tokens.GetToken()));
        var users = standIn.Get<IgnitionUserService>();
        await users.RefreshAsync();
        Assert.Equal("player", users.User?.Name);
    }

    [Fact]
    public async Task CatalogueSyncPagesThroughAndTheNextSyncIsADelta()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        var catalog = standIn.Catalog(TestWorkFolder.NewFolder());
        catalog.PageSize = 2;
        var pages = new List<CatalogSyncProgress>();

        var full = await catalog.SyncAsync(progress: new Progress<CatalogSyncProgress>(pages.Add));
        standIn.Data.ChangeCdlc(2, c => c.Version = "1.3");
        standIn.Data.DeleteCdlc(5);
        var delta = await catalog.SyncAsync();

        Assert.True(full.FullSync);
        Assert.Equal(5, full.Added);
        Assert.Equal(3, pages.Max(p => p.Pages));
        Assert.False(delta.FullSync);
        Assert.Equal((0, 1, 1, 4), (delta.Added, delta.Updated, delta.Removed, delta.Total));
        Assert.Equal("1.3", (await catalog.LoadAsync()).Entries.Single(e => e.Id == 2).Version);
    }

    [Fact]
    public async Task LibraryMatchesByIdExactNameAndFuzzyName()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        var folder = TestWorkFolder.NewFolder();
        var catalog = standIn.Catalog(folder);
        await catalog.SyncAsync();
        var library = new IgnitionLibraryService(standIn.Api, catalog, new SharedData(), standIn.Logger, Path.Combine(folder, "state.json"));
        var songs = new[]
        {
            StandIn.Song("Someone Else", "Renamed Locally", "2.0", ignitionId: 1),
            StandIn.Song("Marrow Kings", "Crown of Ash", "1.0"),
            StandIn.Song("Glass Harbor", "Mirror Seasons", "2.2"),
            StandIn.Song("Nobody Known", "Unlisted Song", "1.0"),
        };

        var matches = await library.MatchLibraryAsync(songs);
        library.ApplyToSongs(matches);

        Assert.Equal([CatalogMatchMethod.Id, CatalogMatchMethod.Exact, CatalogMatchMethod.Fuzzy, CatalogMatchMethod.None],
            matches.Select(m => m.Method));
        Assert.Equal([1, 2, 3], matches.Take(3).Select(m => m.CatalogId!.Value));
        Assert.True(matches[2].NeedsConfirmation);
        Assert.Equal([true, true, false, false], songs.Select(s => s.UpdateAvailable));
    }

    [Fact]
    public async Task CollectionCompareFindsTheOutdatedSong()
    {
        var data = StandIn.Catalogue(Rows);
        data.User.Collection = [new CollectedCdlc { Id = 1, Version = "3.0" }, new CollectedCdlc { Id = 2, Version = "1.0" }];
        await using var standIn = await StandIn.StartAsync(data);
        await standIn.SignInAsync();
        var songs = new[] { StandIn.Song("Marrow Kings", "Bone Orchard", "3.0"), StandIn.Song("Marrow Kings", "Crown of Ash", "1.0") };

        var result = await standIn.Get<IgnitionCollectionComparer>().CompareAsync(songs);

        Assert.Equal(2, result.Matched.Count);
        var outdated = Assert.Single(result.Outdated);
        Assert.Equal(("/dlc/Crown of Ash.psarc", "1.0", "1.2"), (outdated.FilePath, outdated.LocalVersion, outdated.IgnitionVersion));
    }

    [Fact]
    public async Task NotificationsAreMarkedRead()
    {
        var data = StandIn.Catalogue(Rows);
        data.User.Notifications =
        [
            new StandInNotification { Id = "a", Title = "One", CreatedAt = DateTimeOffset.UtcNow },
            new StandInNotification { Id = "b", Title = "Two", CreatedAt = DateTimeOffset.UtcNow },
            new StandInNotification { Id = "c", Title = "Three", CreatedAt = DateTimeOffset.UtcNow },
        ];
        await using var standIn = await StandIn.StartAsync(data);
        await standIn.SignInAsync();
        var users = standIn.Get<IgnitionUserService>();

        await users.RefreshNotificationsAsync();
        var before = users.UnreadNotificationCount;
        await users.MarkReadAsync("b");
        var afterOne = users.UnreadNotificationCount;
        await users.MarkAllReadAsync();

        Assert.Equal((3, 2), (before, afterOne));
        Assert.False(users.Notifications.Single(n => n.Id == "b").IsUnread);
        Assert.Equal(0, users.UnreadNotificationCount);
        Assert.All(data.User.Notifications, n => Assert.NotNull(n.ReadAt));
    }

    [Fact]
    public async Task ARejectedTokenIsCleared()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        standIn.Tokens.SetToken("a-token-the-service-never-issued");
        var users = standIn.Get<IgnitionUserService>();

        await users.RefreshAsync();

        Assert.Null(users.User);
        Assert.Null(standIn.Tokens.GetToken());
    }

    [Fact]
    public async Task TheRateLimiterHoldsBackRequestsPastItsWindow()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        using var http = StandIn.Client(new RateLimitingHandler(maxRequests: 2, windowSeconds: 2), TimeSpan.FromSeconds(30),
            IgnitionSite.At("https://ignition4.example/api/v1/"));
        var clock = Stopwatch.StartNew();

        // The third request may only go out once the first has left the two-second window.
        for (var i = 0; i < 3; i++) (await http.GetAsync("cdlcs?q=")).EnsureSuccessStatusCode();

        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2), $"three requests took {clock.Elapsed}");
    }

    [Fact]
    public async Task RequestsThatWaitTogetherStillKeepToTheLimit()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        using var http = StandIn.Client(new RateLimitingHandler(maxRequests: 2, windowSeconds: 2), TimeSpan.FromSeconds(30),
            IgnitionSite.At("https://ignition4.example/api/v1/"));
        var clock = Stopwatch.StartNew();

        // One request now and one a second later fill the window; of two sent together after them,
        // only one fits once the first leaves it, the other waits for the second to leave as well.
        (await http.GetAsync("cdlcs?q=")).EnsureSuccessStatusCode();
        await Task.Delay(TimeSpan.FromSeconds(1));
        (await http.GetAsync("cdlcs?q=")).EnsureSuccessStatusCode();
        await Task.WhenAll(Enumerable.Range(0, 2).Select(async _ => (await http.GetAsync("cdlcs?q=")).EnsureSuccessStatusCode()));

        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(3), $"four requests took {clock.Elapsed}");
    }

    [Fact]
    public async Task AnAttemptThatHangsTimesOutAsATransientFailure()
    {
        // A server that accepts the connection and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var api = new IgnitionApiClient(
            StandIn.Client(new RateLimitingHandler(), TimeSpan.FromMilliseconds(300), $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/v1/"),
            () => null, new OBVERA.Core.Utils.LoggingService(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance));

        var timeout = await Assert.ThrowsAsync<TimeoutException>(() => api.GetCatalogSyncPageAsync());

        Assert.True(IgnitionApiClient.IsTransient(timeout));
        using var cancelled = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.GetCatalogSyncPageAsync(ct: cancelled.Token));
    }
}
