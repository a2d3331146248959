using Avalonia.Headless.XUnit;
using OBVERA.Core;
using OBVERA.LocalTools.Ignition;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;

namespace OBVERA.Tests.App;

public class NotificationsTests
{
    // A signed-in account with what Ignition would answer.
    private sealed class Account : IIgnitionNotificationSource
    {
        public bool IsLoggedIn => true;
        public IReadOnlyList<IgnitionNotification> Notifications { get; set; } = [];
        public PaneResult<IgnitionReportsResponse> Reports { get; set; } = new(null, PaneStatus.Failed);
        public PaneResult<IgnitionAchievementsResponse> Achievements { get; set; } = new(null, PaneStatus.Failed);
        public event EventHandler? Changed;

        public Task RefreshNotificationsAsync() => Task.CompletedTask;
        public Task MarkReadAsync(string id) => Task.CompletedTask;
        public Task MarkAllReadAsync() => Task.CompletedTask;
        public Task<PaneResult<IgnitionReportsResponse>> GetReportsAsync(CancellationToken ct) => Task.FromResult(Reports);
        public Task<PaneResult<IgnitionAchievementsResponse>> GetAchievementsAsync(CancellationToken ct) => Task.FromResult(Achievements);
        public Task<bool> MarkAchievementsSeenAsync(CancellationToken ct) => Task.FromResult(true);
    }

    [AvaloniaFact]
    public async Task IgnitionReportsAchievementsAndActivityBecomeRows()
    {
        var now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        var settings = new AppSettings();
        settings.LoadFromFile(Path.Combine(Core.TestWorkFolder.NewFolder(), "appSettings.json"), false);
        var account = new Account
        {
            Notifications =
            [
                new IgnitionNotification { Id = "n1", Title = "New comment on your CDLC", CreatedAt = "2026-03-01T10:30:00Z" },
                new IgnitionNotification { Id = "n2", Title = "Report filed", Group = "reports" },
            ],
            Reports = new(new IgnitionReportsResponse
            {
                OpenCount = 2,
                Data =
                [
                    new IgnitionReport { Id = 7, Reason = "Broken audio", Url = "https://ignition.example/r/7",
                        Cdlc = new IgnitionReportSubject { Title = "Song", Artist = "Band" },
                        CreatedAt = now.AddHours(-3), ClosesAt = now.AddDays(1) },
                    new IgnitionReport { Id = 6, Reason = "Wrong tuning", Url = "https://ignition.example/r/6", CreatedAt = now.AddDays(-1) },
                ],
            }, PaneStatus.Ready),
            Achievements = new(new IgnitionAchievementsResponse
            {
                Data = [new IgnitionAchievement { Id = 3, Name = "First upload", Unseen = true, UnlockedAt = now.AddHours(-1) }],
            }, PaneStatus.Ready),
        };
        var notifications = new NotificationsViewModel(settings, new ToastService(settings), null!, account, now: () => now);

        await notifications.RefreshIgnitionAsync();

        // The report with a deadline needs the user; the rest of Ignition's news is listed after.
        Assert.Equal("Band - Song", notifications.NeedsYou.Single().Title);
        Assert.Equal("Fix by tomorrow", notifications.NeedsYou.Single().DeadlineText);
        Assert.Equal(["report-7", "report-6"], notifications.ReportRows.Select(r => r.Key));
        Assert.Equal(["achievement-3", "ignition-n1", "report-6"], notifications.FromIgnition.Select(r => r.Key));
        Assert.Equal(IgnitionPaneState.Ready, notifications.ReportsState);
        // Two open reports, one unseen trophy and one unread bulletin (the report bulletin is
        // counted with the reports).
        Assert.Equal(4, notifications.BadgeCount);
    }
}
