/*
 * Runs the main window's device-linking and access-readiness flow. On first activation it loads
 * the stored bypass settings and any saved device access. It then either shows the linked state
 * and fetches fresh account and node policy, or resets the home screen to an unlinked state.
 * Pairing by code saves the returned access and runs the same readiness sequence. The readiness
 * refresh fetches the account first and throws when the account blocks VPN use; otherwise it
 * fetches node policy, settles on an assigned node and rebuilds the server list, whose manual
 * entries get live latency probes while the drop-down is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObriNix.Windows.Core;
using ObriNix.Windows.Core.Api;
using ObriNix.Windows.Core.Models;
using ObriNix.Windows.Core.Ui;
using ObriNix.Windows.Device;
using ObriNix.Windows.Models;
using Microsoft.UI.Xaml;

namespace ObriNix.Windows;

public sealed partial class MainWindow
{
    private async void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        // Deactivation events do nothing; only activations trigger work.
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            return;
        }

        // After the first activation, every later activation only refreshes the account snapshot,
        // so settings and stored access are loaded once per window.
        if (_initialActivationComplete)
        {
            await RefreshAccountSnapshotAsync();
            return;
        }

        // The flag is set before any await, so an activation that arrives during the awaits below
        // takes the refresh branch instead of loading everything again.
        _initialActivationComplete = true;
        var bypassSettings = _userBypassStore.LoadSettings();
        UserBypassDomains.Clear();
        foreach (var domain in bypassSettings.Domains)
        {
            UserBypassDomains.Add(new UserBypassDomainItem(domain.Domain, domain.IncludeSubdomains));
        }

        // Prefixes are shown one per line; two stored prefixes become two lines in the text box.
        UserBypassPrefixesTextBox.Text = string.Join(Environment.NewLine, bypassSettings.Prefixes);
        var access = _accessStore.Load();
        if (access is not null)
        {
            ShowLinked(access);
            // Awaited so that policy and node state exist before the background update tasks
            // start; the safe wrapper catches its own failures.
            await RefreshDirectReadinessSafeAsync(access);
            // Background tasks are passed to ObserveBackground with a tag rather than awaited, so
            // activation does not wait for them.
            ObserveBackground(
                ReportInstalledUpdateIfNeededAsync(access),
                "report_installed_update");
            ObserveBackground(
                CheckClientUpdateAsync(automatic: false, interactiveCheck: true),
                "check_client_update");
        }
        else
        {
            SetUnlinkedHomeState();
            StatusText.Text = "Этот компьютер ещё не привязан";
            StatusDetail.Text = "Создайте код добавления устройства в ЛК и введите его здесь — так же, как на Android.";
        }

        SettingsServiceText.Text = "Скрытый VPN runtime зарегистрирован установщиком и запускается по требованию без нового UAC.";
        SidebarServiceText.Text = "Runtime: по требованию";
    }

    /// <summary>
    /// Resets every account, quota, traffic, rate and node field to placeholders and drops the
    /// pending client update release, so nothing from an earlier link stays visible.
    /// </summary>
    private void SetUnlinkedHomeState()
    {
        _clientUpdateRelease = null;
        ClientUpdateBanner.Visibility = Visibility.Collapsed;
        ClientUpdateSettingsStatusText.Text = $"Windows {WindowsProduct.DisplayVersion} · привяжите компьютер для проверки обновлений";
        OrbActionText.Text = "Привязать ПК";
        OrbModeText.Text = ServerModePresentation.OrbLabel(_preferredMode);
        HomePlanText.Text = "Не привязан";
        SessionRxText.Text = "0 Б";
        SessionTxText.Text = "0 Б";
        HomeQuotaText.Text = "Привяжите компьютер, чтобы увидеть лимит.";
        HomeRemainingText.Text = "—";
        HomeQuotaOverlayText.Text = "Лимит недоступен";
        HomeQuotaProgress.Value = 0;
        AccountTrafficProgress.Value = 0;
        AccountTrafficOverlayText.Text = "Лимит недоступен";
        AccountMoneyProgress.Value = 0;
        AccountMoneyOverlayText.Text = "—";
        HomeRateText.Text = "Скорость: —";
        AccountPlanText.Text = "—";
        AccountBalanceText.Text = "—";
        AccountQuotaText.Text = "—";
        AccountMonthlyTrafficText.Text = "—";
        AccountRateText.Text = "—";
        AccountDirectCostText.Text = "—";
        AccountDebitedText.Text = "Списано за месяц: —";
        AccountStateText.Text = "Не привязан";
        AccountStateText.Foreground = Brush("BrandTextSecondaryBrush");
        AssignedNodeText.Text = "—";
        AssignedNodeAddressText.Text = "IP: —";
        DirectPolicyText.Text = "Привязка аккаунта не требует UAC. VPN runtime получает повышенные права один раз во время установки.";
        // The server list stays empty and disabled until PopulateServerChoices runs after a
        // successful policy fetch.
        ServerComboBox.ItemsSource = null;
        ServerComboBox.IsEnabled = false;
        ServerChoiceHintText.Text = "Выбор сервера появится после привязки и получения политики аккаунта.";
        UpdateTopStatus("Не привязан", "blue");
        ConnectOrbButton.IsEnabled = true;
        UpdateOrbAvailability();
    }

    private async void StartLinkButton_Click(object sender, RoutedEventArgs e) => await PairDeviceByCodeAsync();

    private async Task PairDeviceByCodeAsync()
    {
        // Returns at once while _linkBusy is set.
        if (_linkBusy)
        {
            return;
        }

        // The code is read before the error area is cleared and is sent as typed.
        var pairingCode = PairingCodeTextBox.Text;
        PairingErrorText.Text = string.Empty;
        PairingErrorText.Visibility = Visibility.Collapsed;
        SetBusy(true, "Привязываю компьютер…");
        AddEvent("Привязка", "Отправляю одноразовый код добавления устройства.");
        try
        {
            var registration = _identity.CreateSignedRegistration();
            using var client = new DeviceLinkClient("https://api.renrotia.example");
            var paired = await client.PairAsync(registration, pairingCode);
            // Access is saved and then reloaded. If Load returns null, a StoredDeviceAccess is
            // built from the pairing result's device id, service URL and VPN token, so the steps
            // below run with the data just received.
            _accessStore.Save(paired);
            var access = _accessStore.Load() ?? new StoredDeviceAccess(paired.DeviceId, paired.ServiceUrl, paired.VpnToken);
            ShowLinked(access);
            PairingCodeTextBox.Text = string.Empty;
            PairingErrorText.Text = string.Empty;
            PairingErrorText.Visibility = Visibility.Collapsed;
            AddEvent("Привязка", "Компьютер успешно привязан к аккаунту.", "success");
            // This is the same post-link sequence as first activation, followed by navigation to
            // the home page.
            await RefreshDirectReadinessSafeAsync(access);
            ObserveBackground(
                ReportInstalledUpdateIfNeededAsync(access),
                "report_installed_update");
            ObserveBackground(
                CheckClientUpdateAsync(automatic: false, interactiveCheck: true),
                "check_client_update");
            NavigateTo("home");
        }
        catch (Exception exception)
        {
            // Any failure from registration, the network call or storage lands here. The sanitized
            // message appears in the status area, the pairing error area and the event log. The
            // typed code is left in the box so the user can retry.
            var message = SafeMessage(exception.Message);
            StatusText.Text = "Не удалось привязать компьютер";
            StatusDetail.Text = message;
            PairingErrorText.Text = message;
            PairingErrorText.Visibility = Visibility.Visible;
            AddEvent("Привязка", message, "error");
        }
        finally
        {
            // The finally block clears the busy state on both success and failure.
            SetBusy(false);
        }
    }

    private void ShowLinked(StoredDeviceAccess access)
    {
        // _linkedAccess must be set here; ReportDiagnosticFailure does nothing while it is null.
        _linkedAccess = access;
        StatusText.Text = "Компьютер привязан";
        StatusDetail.Text = "Устройство подтверждено вашим аккаунтом RenroTia.";
        LinkPanel.Visibility = Visibility.Collapsed;
        LinkedPanel.Visibility = Visibility.Visible;
        LinkedDeviceText.Text = "Этот компьютер привязан";
        LinkedDeviceNameText.Text = Environment.MachineName;
        LinkedDeviceDetailsText.Text = string.IsNullOrWhiteSpace(access.DeviceId)
            ? "Windows · устройство RenroTia"
            : $"Windows · ID {access.DeviceId}";
        // The account state shows loading until the readiness refresh fills in the real values.
        AccountStateText.Text = "Загружаю…";
        AccountStateText.Foreground = Brush("BrandCyanBrush");
        LinkedServiceUrlText.Text = access.ServiceUrl;
        // This is the default account link. RefreshDirectReadinessAsync replaces it with the
        // account's cabinet URL, but only when that URL is absolute https.
        _accountUrl = "https://renrotia.example/account#devices";
        BusyRing.IsActive = false;
        ObserveBackground(InitializeDiagnosticsAsync(access), "diagnostics_startup");

        OrbModeText.Text = ServerModePresentation.OrbLabel(_preferredMode);
        OrbActionText.Text = "Подключить";
        UpdateTopStatus("Готовлю доступ", "cyan");
        UpdateOrbAvailability();
    }

    private async Task InitializeDiagnosticsAsync(StoredDeviceAccess access)
    {
        // The recent-crash report runs first, then the queued diagnostics are flushed, one after
        // the other.
        await _diagnosticReporter.ReportLastCrashIfRecentAsync(access);
        await _diagnosticReporter.FlushAsync(access);
    }

    private void ReportDiagnosticFailure(string severity, string category, string stage, string summary, Exception? exception = null)
    {
        // Reporting is skipped when no device is linked or the window has closed.
        var access = _linkedAccess;
        if (access is null || _closed)
        {
            return;
        }
        var nodeId = _assignedNode?.Id ?? string.Empty;
        var nodeName = _assignedNode?.Name ?? string.Empty;
        // The plan falls back from BillingPlanCode to Plan when the code is blank.
        var plan = _accountSnapshot?.BillingPlanCode ?? string.Empty;
        if (string.IsNullOrWhiteSpace(plan)) plan = _accountSnapshot?.Plan ?? string.Empty;
        // The route is "relay" when either the runtime stage or the diagnostic text contains
        // "relay", ignoring case; a stage such as "Relay_connect" counts. Anything else is
        // "direct".
        var route = _serviceStage.Contains("relay", StringComparison.OrdinalIgnoreCase) ||
                    _serviceDiagnostic.Contains("relay", StringComparison.OrdinalIgnoreCase)
            ? "relay"
            : "direct";
        var details = new System.Text.StringBuilder();
        details.AppendLine("--- context ---");
        details.AppendLine($"runtime_stage={SafeDiagnostic(_serviceStage)}");
        details.AppendLine($"runtime_detail={SafeDiagnostic(_serviceDiagnostic)}");
        details.AppendLine($"node_id={SafeDiagnostic(nodeId)}");
        details.AppendLine($"node_name={SafeDiagnostic(nodeName)}");
        details.AppendLine($"plan={SafeDiagnostic(plan)}");
        // Snapshot flags are written as "-" when no account snapshot exists yet.
        details.AppendLine($"billing_enforced={_accountSnapshot?.BillingEnforced.ToString() ?? "-"}");
        details.AppendLine($"direct_enabled={_accountSnapshot?.Direct.Enabled.ToString() ?? "-"}");
        details.AppendLine($"direct_exhausted={_accountSnapshot?.Direct.Exhausted.ToString() ?? "-"}");
        details.AppendLine($"relay_enabled={_accountSnapshot?.Relay.Enabled.ToString() ?? "-"}");
        details.AppendLine($"relay_exhausted={_accountSnapshot?.Relay.Exhausted.ToString() ?? "-"}");
        // The full exception text, including its stack trace, follows the context block.
        if (exception is not null) details.AppendLine(exception.ToString());
        ObserveBackground(_diagnosticReporter.ReportAsync(
            access,
            severity,
            category,
            stage,
            summary,
            details.ToString(),
            route,
            nodeId), "client_diagnostic");
    }

    private async Task RefreshDirectReadinessSafeAsync(StoredDeviceAccess access)
    {
        try
        {
            await RefreshDirectReadinessAsync(access, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // If the tunnel is connected and its node is known, the connected node stays on
            // screen. Otherwise the snapshot and node are dropped, so stale policy is not shown as
            // current.
            if (_serviceState == "connected" && _assignedNode is not null)
            {
                OrbActionText.Text = "Подключено";
                AssignedNodeText.Text = _assignedNode.Name;
                AssignedNodeAddressText.Text = NodeAddressText(_assignedNode);
            }
            else
            {
                _accountSnapshot = null;
                _assignedNode = null;
                OrbActionText.Text = "Недоступно";
                AssignedNodeText.Text = "—";
                AssignedNodeAddressText.Text = "IP: —";
            }

            var message = SafeMessage(exception.Message);
            DirectPolicyText.Text = message;
            ShowConnectionAlert(message);
            AddEvent("Доступ", message, "error");
            // This re-evaluates the orb button, which RefreshDirectReadinessAsync disabled at its
            // start.
            UpdateOrbAvailability();
        }
    }

    private async Task RefreshDirectReadinessAsync(StoredDeviceAccess access, CancellationToken cancellationToken)
    {
        // Captured before any await, so whether the active node is kept depends on the state when
        // the refresh began.
        var keepActiveTunnel = _serviceState == "connected";
        ConnectOrbButton.IsEnabled = false;
        OrbActionText.Text = "Проверяю…";
        AssignedNodeText.Text = "Проверяю назначение…";
        DirectPolicyText.Text = "Получаю свежую политику аккаунта.";
        UpdateTopStatus("Проверяю доступ", "cyan");
        using var accountClient = new AccountAccessClient();
        // The account snapshot and display are updated before the policy checks, so a blocked
        // account still shows its balance and quota.
        var account = await accountClient.FetchAsync(access.ServiceUrl, access.VpnToken, cancellationToken);
        _accountSnapshot = account;
        HomePlanText.Text = BillingPlanLabel(account);
        UpdateAccountDisplay(account);
        // Managed exclusions refresh even when one of the checks below throws.
        await RefreshManagedExclusionsAsync(access.ServiceUrl, cancellationToken);
        if (Uri.TryCreate(account.CabinetUrl, UriKind.Absolute, out var accountUri) && accountUri.Scheme == Uri.UriSchemeHttps)
        {
            _accountUrl = accountUri.ToString();
        }
        // The checks run in order, and each throws a user-facing message that
        // RefreshDirectReadinessSafeAsync displays.
        if (!account.Direct.Enabled)
        {
            throw new InvalidOperationException("VPN отключён политикой аккаунта.");
        }
        // An exhausted limit blocks only free plans; other plans fall through to the billing
        // check.
        if (account.Direct.Exhausted && IsFreeBillingPlan(account))
        {
            throw new InvalidOperationException("Лимит VPN исчерпан.");
        }
        if (IsDirectBillingBlocked(account))
        {
            throw new InvalidOperationException("Баланс закончился — пополните счёт.");
        }

        var policyClient = new NodePolicyClient();
        try
        {
            var requestedMode = _preferredMode;
            // A node id is requested only in manual mode; the automatic modes send the mode alone.
            var requestedNodeId = string.Equals(requestedMode, "manual", StringComparison.OrdinalIgnoreCase)
                ? _preferredNodeId
                : null;
            var policy = await policyClient.FetchAsync(access.ServiceUrl, access.VpnToken, requestedMode, requestedNodeId, cancellationToken);
            _currentPolicy = policy;
            // The server's mode wins, and a blank mode keeps the requested one. The node id is
            // kept only when the resulting mode is manual, so a manual request answered with
            // "automatic" clears it.
            _preferredMode = string.IsNullOrWhiteSpace(policy.Mode) ? requestedMode : policy.Mode;
            _preferredNodeId = string.Equals(_preferredMode, "manual", StringComparison.OrdinalIgnoreCase)
                ? policy.PreferredNodeId
                : null;
            OrbModeText.Text = ServerModePresentation.OrbLabel(_preferredMode, keepActiveTunnel);
            var assignedNode = policy.AssignedNode() ?? throw new InvalidOperationException("Сервер не назначен политикой аккаунта.");
            // While connected, the node already in use stays as _assignedNode even when the policy
            // assigns another, so the display matches the live tunnel.
            if (keepActiveTunnel)
            {
                var activeNode = _assignedNode;
                if (activeNode is not null)
                {
                    assignedNode = activeNode;
                }
            }

            _assignedNode = assignedNode;
            PopulateServerChoices(policy, assignedNode);
            AssignedNodeText.Text = string.IsNullOrWhiteSpace(assignedNode.Name) ? assignedNode.Id : assignedNode.Name;
            // Labels are mapped to title case. Any label other than the two listed, including
            // unknown modes, shows "Авто"; for example "ВРУЧНУЮ" yields "Вручную · <node>".
            var modeLabel = ServerModePresentation.Label(policy.Mode) switch
            {
                "AUTO РФ" => "Авто РФ",
                "ВРУЧНУЮ" => "Вручную",
                _ => "Авто"
            };
            AssignedNodeText.Text = $"{modeLabel} · {AssignedNodeText.Text}";
            AssignedNodeAddressText.Text = NodeAddressText(assignedNode);
            // A rate of zero or less means no limit; 50 gives "до 50 Мбит/с".
            var rateText = account.DirectRateLimitMbps <= 0
                ? "без ограничения скорости"
                : $"до {account.DirectRateLimitMbps} Мбит/с";
            DirectPolicyText.Text = $"{BillingPlanLabel(account)} · VPN {rateText}. Сервер: {AssignedNodeText.Text}.";
            ServerChoiceHintText.Text = policy.CanSelectNode
                ? "Можно выбрать сервер вручную или оставить автоматический выбор."
                : "Сервер назначается автоматически политикой аккаунта.";
            // A connected tunnel keeps the "Подключено" action. Otherwise ApplyClientState moves
            // the client to the disconnected, ready state.
            if (keepActiveTunnel)
            {
                OrbActionText.Text = "Подключено";
                UpdateOrbAvailability();
            }
            else
            {
                ApplyClientState("disconnected", "Готово к подключению.");
            }
            AddEvent("Доступ", $"Политика обновлена · {AssignedNodeText.Text}.", "success");
        }
        finally
        {
            // The policy client is disposed in finally, so failures from FetchAsync or from the
            // missing-node check still release it.
            policyClient.Dispose();
        }
    }

    private void PopulateServerChoices(NodePolicy policy, NodePolicyNode assignedNode)
    {
        // Rebuilds the list from scratch. An automatic entry appears when any node is outside
        // Russia, and an automatic RU entry when any node is inside. Only the entry matching the
        // policy mode shows the assigned node's details.
        _serverChoicesByNode.Clear();
        var choices = new List<ServerChoice>();
        var hasAutomatic = policy.Nodes.Any(node => !node.IsRussia);
        var hasAutomaticRu = policy.Nodes.Any(node => node.IsRussia);
        var detail = $"{(string.IsNullOrWhiteSpace(assignedNode.Name) ? assignedNode.Id : assignedNode.Name)} · {NodeAddressText(assignedNode)}";
        if (hasAutomatic)
        {
            choices.Add(new ServerChoice(
                "automatic",
                string.Empty,
                "Авто",
                string.Equals(policy.Mode, "automatic", StringComparison.OrdinalIgnoreCase)
                    ? detail
                    : "Автоматический выбор"));
        }
        if (hasAutomaticRu)
        {
            choices.Add(new ServerChoice(
                "automatic_ru",
                string.Empty,
                "Авто РФ",
                string.Equals(policy.Mode, "automatic_ru", StringComparison.OrdinalIgnoreCase)
                    ? detail
                    : "Автоматический выбор РФ"));
        }

        if (policy.CanSelectNode)
        {
            // Manual entries exist only when the policy allows node choice. They cover selectable
            // nodes, non-Russia nodes first, then by name, and only these entries are indexed for
            // latency updates.
            foreach (var node in policy.Nodes.Where(node => node.Selectable).OrderBy(node => node.IsRussia).ThenBy(node => node.Name))
            {
                var name = string.IsNullOrWhiteSpace(node.Name) ? node.Id : node.Name;
                var choice = new ServerChoice("manual", node.Id, name, NodeChoiceDetail(node));
                choices.Add(choice);
                // The indexer overwrites instead of throwing, so with duplicate ids the last entry
                // is the one whose detail gets latency updates.
                _serverChoicesByNode[node.Id] = choice;
            }
        }

        // This fallback guarantees at least one item, so choices[0] below is valid.
        if (choices.Count == 0)
        {
            choices.Add(new ServerChoice("automatic", string.Empty, "Авто", detail));
        }

        // _suppressServerSelection is true only while the items and selection are assigned here,
        // marking these changes as programmatic.
        _suppressServerSelection = true;
        ServerComboBox.ItemsSource = choices;
        ServerComboBox.IsEnabled = choices.Count > 1;
        // A choice matches on mode, ignoring case; manual choices must also match the preferred
        // node id exactly. With no match, the first choice is selected.
        var selected = choices.FirstOrDefault(choice =>
            string.Equals(choice.Mode, _preferredMode, StringComparison.OrdinalIgnoreCase)
            && (!string.Equals(choice.Mode, "manual", StringComparison.OrdinalIgnoreCase)
                || string.Equals(choice.Id, _preferredNodeId, StringComparison.Ordinal)));
        ServerComboBox.SelectedItem = selected ?? choices[0];
        _suppressServerSelection = false;
    }

    private static string NodeChoiceDetail(NodePolicyNode node, long? latencyMs = null, bool probing = false)
    {
        // Region falls back to the node id. Sessions show "3/10" when capacity is positive and
        // just the active count otherwise. Latency shows "…" while probing, "—" when unknown, and
        // "42 мс" for 42. A load of 120 is shown as 100%.
        var region = string.IsNullOrWhiteSpace(node.Region) ? node.Id : node.Region;
        var status = string.IsNullOrWhiteSpace(node.Status) ? "status —" : node.Status;
        var sessions = node.Capacity is > 0
            ? $"{node.ActiveSessions}/{node.Capacity}"
            : node.ActiveSessions.ToString();
        var latency = probing ? "…" : latencyMs is null ? "—" : $"{latencyMs} мс";
        return $"{region} · {status} · CPU ~30 сек {Math.Clamp(node.LoadPercent, 0, 100)}% · сессии {sessions} · {latency}";
    }

    private async void ServerComboBox_DropDownOpened(object? sender, object e)
    {
        // Each opening cancels and disposes the previous token source before starting a new loop,
        // so only one loop stays uncancelled.
        _latencyCts?.Cancel();
        _latencyCts?.Dispose();
        _latencyCts = new CancellationTokenSource();
        await RunNodeLatencyLoopAsync(_latencyCts.Token);
    }

    private void ServerComboBox_DropDownClosed(object? sender, object e)
    {
        // Closing only cancels; the source is disposed on the next opening.
        _latencyCts?.Cancel();
    }

    private async Task RunNodeLatencyLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Refreshes latencies, then waits NODE_LATENCY_REFRESH_MS, until cancelled;
            // cancellation from either await ends the loop quietly.
            while (!cancellationToken.IsCancellationRequested)
            {
                await RefreshNodeLatenciesAsync(cancellationToken);
                await Task.Delay(NODE_LATENCY_REFRESH_MS, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshNodeLatenciesAsync(CancellationToken cancellationToken)
    {
        // The policy is read once into a local, so a refresh that replaces _currentPolicy
        // mid-probe does not mix nodes from two policies.
        var policy = _currentPolicy;
        if (policy is null || _serverChoicesByNode.Count == 0)
        {
            return;
        }

        // Every indexed entry is marked as probing before any result arrives.
        foreach (var node in policy.Nodes)
        {
            if (_serverChoicesByNode.TryGetValue(node.Id, out var choice))
            {
                choice.Detail = NodeChoiceDetail(node, null, probing: true);
            }
        }

        // ToArray starts all probes at once, so they run concurrently and each one's latency is
        // reported against its node id.
        var probes = policy.Nodes
            .Where(node => _serverChoicesByNode.ContainsKey(node.Id))
            .Select(async node => (Id: node.Id, Latency: await _nodeLatencyProber.ProbeAsync(node, cancellationToken)))
            .ToArray();
        try
        {
            // WhenAll waits for every probe; a cancellation leaves the entries showing "…".
            var results = await Task.WhenAll(probes);
            foreach (var (id, latencyMs) in results)
            {
                // Checked per result, so closing the drop-down stops further detail updates.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                var node = policy.Nodes.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
                if (node is not null && _serverChoicesByNode.TryGetValue(id, out var choice))
                {
                    choice.Detail = NodeChoiceDetail(node, latencyMs);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
