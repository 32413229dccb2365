using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using ObriNix.Windows.Core.Api;
using ObriNix.Windows.Core.Auth;
using ObriNix.Windows.Core.Diagnostics;
using ObriNix.Windows.Core.Models;
using ObriNix.Windows.Core.Network;
using ObriNix.Windows.Core.Service;
using ObriNix.Windows.Core.Storage;
using ObriNix.Windows.Device;
using ObriNix.Windows.Diagnostics;
using ObriNix.Windows.Models;
using ObriNix.Windows.Updates;

namespace ObriNix.Windows;

/// <summary>
/// The window's construction and the members its other parts call: texts, account and devices
/// display, update checks.
/// </summary>
public sealed partial class MainWindow
{
    private readonly DeviceIdentity _identity = new();
    private readonly DeviceAccessStore _accessStore = new();
    private readonly UserBypassStore _userBypassStore = new();
    private readonly ClientUpdateStateStore _clientUpdateStateStore = new();
    private readonly ClientDiagnosticReporter _diagnosticReporter = new();
    private readonly NodeLatencyProber _nodeLatencyProber = new();
    private readonly TunnelHelperClient _helperClient;
    private readonly Dictionary<string, ServerChoice> _serverChoicesByNode = new(StringComparer.Ordinal);
    private readonly DispatcherTimer _connectionAlertTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _orbConnectAnimationTimer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private string _preferredMode = "automatic";
    private string _accountUrl = string.Empty;
    private string _serviceState = "disconnected";
    private string _serviceStage = string.Empty;
    private string _serviceDiagnostic = string.Empty;

    public ObservableCollection<ClientEventItem> Events { get; } = new();

    public ObservableCollection<UserBypassDomainItem> UserBypassDomains { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        Title = "TunFox";
        Activated += MainWindow_Activated;
        _helperClient = new TunnelHelperClient(
            WindowsRuntimeIdentity.PipeName,
            () => ScheduledRuntimeTask.Run(WindowsRuntimeIdentity.TaskName));
        _connectionAlertTimer.Tick += (_, _) => HideConnectionAlert();
        _orbConnectAnimationTimer.Tick += (_, _) =>
        {
            // One turn every 1.6 s; the ring and the dash pulse against each other meanwhile.
            _orbConnectAnimationAngle = (_orbConnectAnimationAngle + 9) % 360;
            var phase = Math.Sin(_orbConnectAnimationAngle * Math.PI / 180);
            // The ring swings between 0.28 and 0.96 and the dash between 0.36 and 0.88, in
            // opposite phase.
            OrbAccentRing.Opacity = 0.62 + 0.34 * phase;
            OrbAccentDash.Opacity = 0.62 - 0.26 * phase;
            // The dash turns only when its transform is a RotateTransform; otherwise only the
            // opacities change.
            if (OrbAccentDash.RenderTransform is RotateTransform spin)
            {
                spin.Angle = _orbConnectAnimationAngle;
            }
        };
        _statusTimer.Tick += StatusTimer_Tick;
        InitializeWindowSize();
        NavigateTo("home");
        _statusTimer.Start();
        Closed += (_, _) =>
        {
            _closed = true;
            _statusTimer.Stop();
            _connectionAlertTimer.Stop();
            _orbConnectAnimationTimer.Stop();
            _latencyCts?.Cancel();
            _tunnelCts?.Cancel();
            // Closing the pipe lets the helper go: it stops the core and exits.
            _helperClient.Dispose();
            _diagnosticReporter.Dispose();
        };
    }

    /// <summary>Logs a background task that failed; nothing awaits it otherwise.</summary>
    private static void ObserveBackground(Task task, string stage)
    {
        // Only faults are logged: success and cancellation pass silently. The default scheduler
        // keeps the logging off the UI thread.
        _ = task.ContinueWith(
            failed => WindowsDiagnosticLog.WriteAlways("gui", stage + "_failed", null, failed.Exception?.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    private void SetBusy(bool busy, string? text = null)
    {
        _linkBusy = busy;
        BusyRing.IsActive = busy;
        StartLinkButton.IsEnabled = !busy;
        // A null text leaves the status and orb texts as they were; only the busy state changes.
        if (text is not null)
        {
            StatusText.Text = text;
            OrbActionText.Text = text;
        }

        UpdateOrbAvailability();
    }

    /// <summary>One line, trimmed and capped, for texts shown to the user.</summary>
    private static string SafeMessage(string? value) => OneLine(value, 300);

    /// <summary>One line, trimmed and capped, for diagnostics.</summary>
    private static string SafeDiagnostic(string? value) => OneLine(value, 600);

    private static string OneLine(string? value, int maxLength)
    {
        var single = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Null becomes an empty string. Line breaks become spaces before the trim, and anything
        // longer than maxLength is cut off.
        return single.Length <= maxLength ? single : single[..maxLength];
    }

    private static string FormatBytes(long bytes)
    {
        const double KiB = 1024, MiB = KiB * 1024, GiB = MiB * 1024;
        // The unit is chosen by magnitude, so negative values read like positive ones. For
        // example, 1536 gives "1.5 КБ" and 3 221 225 472 gives "3 ГБ".
        return Math.Abs(bytes) switch
        {
            < (long)KiB => $"{bytes} Б",
            < (long)MiB => $"{bytes / KiB:0.#} КБ",
            < (long)GiB => $"{bytes / MiB:0.#} МБ",
            _ => $"{bytes / GiB:0.##} ГБ",
        };
    }

    /// <summary>
    /// Decimal division keeps the kopecks exact: 12345 gives "123.45 ₽", and 500 gives "5 ₽".
    /// </summary>
    private static string FormatRoubles(long kopecks) => $"{kopecks / 100m:0.##} ₽";

    private static string StateLabel(string state) => state switch
    {
        "connected" => "подключено",
        "connecting" => "подключение",
        "disconnecting" => "отключение",
        "failed" => "ошибка",
        "disconnected" => "отключено",
        _ => state,
    };

    private static string NodeAddressText(NodePolicyNode node) =>
        "IP: " + (string.IsNullOrWhiteSpace(node.PublicIp) ? "—" : node.PublicIp);

    private void UpdateSessionText()
    {
        SessionTimeText.Text = _connectedSince is { } since
            ? (DateTimeOffset.Now - since).ToString(@"hh\:mm\:ss")
            : "—";
    }

    private static string BillingPlanLabel(AccountAccessSnapshot account) =>
        new[] { account.BillingPlanName, account.BillingPlanCode, account.Plan }
            .FirstOrDefault(label => !string.IsNullOrWhiteSpace(label)) ?? "—";

    private static bool IsFreeBillingPlan(AccountAccessSnapshot account) =>
        string.Equals(
            string.IsNullOrWhiteSpace(account.BillingPlanCode) ? account.Plan : account.BillingPlanCode,
            "free",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>A paid plan under enforced billing stops once the balance is spent.</summary>
    private static bool IsDirectBillingBlocked(AccountAccessSnapshot account) =>
        account.BillingEnforced && account.BalanceKopecks <= 0 && !IsFreeBillingPlan(account);

    /// <summary>The reasons RefreshDirectReadinessAsync refuses a connection, or null.</summary>
    private static string? DirectAccessBlockReason(AccountAccessSnapshot account)
    {
        if (!account.Direct.Enabled) return "VPN отключён политикой аккаунта.";
        // An exhausted quota blocks only the free plan. Paid plans are stopped by the balance
        // check below instead.
        if (account.Direct.Exhausted && IsFreeBillingPlan(account)) return "Лимит VPN исчерпан.";
        return IsDirectBillingBlocked(account) ? "Баланс закончился — пополните счёт." : null;
    }

    private void UpdateAccountDisplay(AccountAccessSnapshot account)
    {
        var direct = account.Direct;
        var plan = BillingPlanLabel(account);
        HomePlanText.Text = plan;
        AccountPlanText.Text = plan;
        AccountBalanceText.Text = "Баланс: " + FormatRoubles(account.BalanceKopecks);
        // A zero or negative limit from the account means no rate limit.
        var rate = account.DirectRateLimitMbps <= 0 ? "без ограничения" : $"до {account.DirectRateLimitMbps} Мбит/с";
        HomeRateText.Text = "Скорость: " + rate;
        AccountRateText.Text = "Скорость VPN: " + rate;
        // A null or non-positive LimitBytes is treated as having no traffic limit.
        if (direct.LimitBytes is > 0 and var limit)
        {
            // ?? binds looser than the minus, so a missing RemainingBytes falls back to limit −
            // used. An overrun (10 GiB limit, 12 GiB used) gives −2 GiB, which shows as 0.
            var remaining = Math.Max(0L, direct.RemainingBytes ?? limit - direct.UsedBytes);
            // UsedBytes over the limit is clamped, so the bar never passes 100. For example, 5 GiB
            // used of 20 GiB gives 25.
            var percent = Math.Clamp(direct.UsedBytes * 100.0 / limit, 0, 100);
            HomeQuotaText.Text = $"Использовано {FormatBytes(direct.UsedBytes)} из {FormatBytes(limit)}";
            HomeRemainingText.Text = FormatBytes(remaining);
            HomeQuotaOverlayText.Text = AccountTrafficOverlayText.Text = $"{percent:0}%";
            HomeQuotaProgress.Value = AccountTrafficProgress.Value = percent;
            AccountQuotaText.Text = $"Лимит: осталось {FormatBytes(remaining)} из {FormatBytes(limit)}";
        }
        else
        {
            HomeQuotaText.Text = $"Использовано {FormatBytes(direct.UsedBytes)} · без лимита трафика";
            HomeRemainingText.Text = "без лимита";
            HomeQuotaOverlayText.Text = AccountTrafficOverlayText.Text = "Без лимита";
            HomeQuotaProgress.Value = AccountTrafficProgress.Value = 0;
            AccountQuotaText.Text = "Лимит: нет";
        }

        AccountMonthlyTrafficText.Text = "Трафик за месяц: " + FormatBytes(account.DirectBytesMonth);
        // A zero or negative price per GiB is shown as free.
        AccountDirectCostText.Text = direct.KopecksPerGiB <= 0
            ? "Стоимость: бесплатно"
            : $"Стоимость: {FormatRoubles(direct.KopecksPerGiB)} за ГБ";
        AccountDebitedText.Text = "Списано за месяц: " + FormatRoubles(account.DebitedKopecksMonth);
        // The money bar shows this month's debit against what was available for it.
        var available = account.DebitedKopecksMonth + Math.Max(0L, account.BalanceKopecks);
        // Nothing debited and no money left gives zero available, which is shown as an empty bar
        // instead of dividing by zero.
        AccountMoneyProgress.Value = available <= 0 ? 0 : account.DebitedKopecksMonth * 100.0 / available;
        AccountMoneyOverlayText.Text = $"Списано {FormatRoubles(account.DebitedKopecksMonth)} · остаток {FormatRoubles(account.BalanceKopecks)}";
        var blockReason = DirectAccessBlockReason(account);
        AccountStateText.Text = blockReason ?? "Доступ активен";
        AccountStateText.Foreground = Brush(blockReason is null ? "BrandGreenBrush" : "BrandRedBrush");
    }

    private async Task RefreshAccountSnapshotAsync()
    {
        // The flag is checked and set before the first await, so a second call made on the UI
        // thread meanwhile returns at once. It is reset in finally, so a failed fetch does not
        // block later refreshes.
        if (_accountRefreshInFlight || _linkedAccess is not { } access)
        {
            return;
        }

        _accountRefreshInFlight = true;
        try
        {
            await FetchAccountSnapshotAsync(access);
        }
        catch (Exception exception)
        {
            WindowsDiagnosticLog.WriteAlways("gui", "account_refresh_failed", null, exception);
            AccountStateText.Text = "Не удалось обновить: " + SafeMessage(exception.Message);
            AccountStateText.Foreground = Brush("BrandRedBrush");
        }
        finally
        {
            _accountRefreshInFlight = false;
        }
    }

    private async Task FetchAccountSnapshotAsync(StoredDeviceAccess access)
    {
        using var client = new AccountAccessClient();
        var account = await client.FetchAsync(access.ServiceUrl, access.VpnToken);
        // The snapshot is stored before the display is updated. If the fetch throws, the previous
        // snapshot is kept.
        _accountSnapshot = account;
        UpdateAccountDisplay(account);
    }

    private async Task RefreshDevicesAsync()
    {
        // The same guard as for the account: overlapping loads are dropped, not queued.
        if (_devicesRefreshBusy || _linkedAccess is not { } access)
        {
            return;
        }

        _devicesRefreshBusy = true;
        DevicesSummaryText.Text = "Загружаю…";
        try
        {
            using var client = new AccountDevicesClient();
            var devices = await client.FetchAsync(access.ServiceUrl, access.VpnToken);
            _devicesCount = devices.Devices.Count;
            _devicesLimit = devices.Limit;
            DevicesList.ItemsSource = devices.Devices;
            // A non-positive device limit shows the count alone.
            DevicesSummaryText.Text = devices.Limit > 0
                ? $"{_devicesCount} из {_devicesLimit}"
                : $"{_devicesCount}";
        }
        catch (Exception exception)
        {
            DevicesSummaryText.Text = "Не удалось загрузить: " + SafeMessage(exception.Message);
        }
        finally
        {
            _devicesRefreshBusy = false;
        }
    }

    private void SetDevicesSectionExpanded(bool expanded)
    {
        _devicesSectionExpanded = expanded;
        DevicesExpander.IsExpanded = expanded;
    }

    /// <summary>
    /// An automatic check is skipped while the prompt is snoozed; an interactive one reports its
    /// progress and errors in Settings.
    /// </summary>
    private async Task CheckClientUpdateAsync(bool automatic, bool interactiveCheck)
    {
        var state = _clientUpdateStateStore.Load();
        // State is loaded before the guard, because an automatic check needs the snooze time. An
        // interactive check ignores the snooze.
        if (_clientUpdateChecking || _linkedAccess is not { } access ||
            (automatic && state.SnoozeUntilUtc > DateTimeOffset.UtcNow))
        {
            return;
        }

        _clientUpdateChecking = true;
        if (interactiveCheck)
        {
            ClientUpdateSettingsStatusText.Text = $"Windows {WindowsProduct.DisplayVersion} · проверяю обновления…";
        }

        try
        {
            ClientUpdateRelease? release;
            try
            {
                using var client = new ClientUpdateClient();
                release = await client.CheckAsync(access.ServiceUrl, access.VpnToken);
            }
            finally
            {
                // Every attempt counts, so a failing check waits for the next interval too. The
                // state is read again: a snooze or a cleared release made meanwhile stays.
                state = _clientUpdateStateStore.Load();
                state.LastCheckUtc = DateTimeOffset.UtcNow;
                _clientUpdateStateStore.Save(state);
            }

            // A null release is stored too, which clears any release found earlier.
            _clientUpdateRelease = release;
            if (release is null)
            {
                ClientUpdateBanner.Visibility = Visibility.Collapsed;
                ClientUpdateSettingsStatusText.Text = $"Windows {WindowsProduct.DisplayVersion} · установлена последняя версия";
                return;
            }

            ClientUpdateBannerText.Text = $"Доступна новая версия TunFox {release.VersionName}" +
                (release.Mandatory ? " — обязательное обновление." : ".");
            ClientUpdateSettingsStatusText.Text = $"Windows {WindowsProduct.DisplayVersion} · доступна {release.VersionName}";
            // A mandatory release shows the banner even while snoozed. An optional one stays
            // hidden until the snooze ends, even on an interactive check.
            ClientUpdateBanner.Visibility = release.Mandatory || state.SnoozeUntilUtc <= DateTimeOffset.UtcNow
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            WindowsDiagnosticLog.WriteAlways("gui", "client_update_check_failed", null, exception);
            if (interactiveCheck)
            {
                ClientUpdateSettingsStatusText.Text = $"Windows {WindowsProduct.DisplayVersion} · не удалось проверить обновления: {SafeMessage(exception.Message)}";
            }
        }
        finally
        {
            _clientUpdateChecking = false;
        }
    }

    /// <summary>
    /// After an update the installer started, this version reports "installed" for it once.
    /// </summary>
    private async Task ReportInstalledUpdateIfNeededAsync(StoredDeviceAccess access)
    {
        var state = _clientUpdateStateStore.Load();
        // Only a pending record for the running version is reported. A record for any other
        // version is left untouched.
        if (state.PendingReleaseId <= 0 || state.PendingVersionCode != AppInfo.VersionCode)
        {
            return;
        }

        using var client = new ClientUpdateClient();
        await client.RecordEventAsync(access.ServiceUrl, access.VpnToken, state.PendingReleaseId, "installed");
        // The pending record is cleared only after RecordEventAsync returns. If the report throws,
        // the record stays and is sent again on a later call.
        _clientUpdateStateStore.ClearPending(state);
    }

    private static string ReadHelperStartupDiagnosticForDiagnostics()
    {
        try
        {
            var path = WindowsRuntimeIdentity.HelperStartupDiagnosticPath;
            // The helper's note is flattened to one line of at most 600 characters. If the file is
            // absent the result is "missing"; a read failure reports only the exception type.
            return File.Exists(path) ? SafeDiagnostic(File.ReadAllText(path)) : "missing";
        }
        catch (Exception exception)
        {
            return "unreadable:" + exception.GetType().Name;
        }
    }
}
