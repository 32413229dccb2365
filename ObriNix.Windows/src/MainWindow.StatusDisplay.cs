/*
 * Keeps the main window's VPN display in step with the background helper runtime.
 * RefreshServiceStatusAsync asks the helper for its status with an 8-second timeout and hands the
 * reply to ApplyServiceReply. That method stores state, stage, diagnostic and session byte counts
 * in window fields and repaints the orb, the service texts and the alert banner. SetTunnelBusy and
 * UpdateOrbAvailability decide whether the orb button can be clicked, using the busy flag, the
 * busy operation, the queued-connect flag and the service state. Page navigation, brush lookup
 * from application resources and an event log capped at 200 entries (newest first) round out the
 * class.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ObriNix.Windows.Core.Service;
using ObriNix.Windows.Core.Ui;
using ObriNix.Windows.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace ObriNix.Windows
{
    public sealed partial class MainWindow : Window
    {
        private async Task RefreshServiceStatusAsync(bool showEvent)
        {
            // A second call made while one is still awaiting the helper returns here without
            // touching the UI, so replies from overlapping refreshes cannot interleave.
            if (_statusRefreshInFlight)
            {
                return;
            }

            // If the helper client is not ready, no status call is made. The state is set locally
            // to "disconnected", and the method returns before the in-flight flag is set.
            if (!_helperClient.IsReady)
            {
                ApplyClientState("disconnected", "VPN runtime запустится по требованию без нового UAC.");
                SettingsServiceText.Text = "Runtime ещё не запущен. Он зарегистрирован установщиком и стартует скрыто по требованию.";
                SidebarServiceText.Text = "Runtime: ожидает подключения";
                if (showEvent)
                {
                    AddEvent("Runtime", "Скрытый helper ещё не запускался в этом сеансе приложения.", "info");
                }

                return;
            }

            // The flag is set only after the readiness check. The finally block clears it even
            // when the status call throws.
            _statusRefreshInFlight = true;
            try
            {
                // Captured before the reply is applied so that a drop from connected to
                // disconnected or failed can be detected afterwards.
                var previousState = _serviceState;
                // The token cancels after 8 seconds. Any exception the status call throws is
                // handled by the catch block below.
                using var statusCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var reply = await _helperClient.StatusAsync(statusCts.Token);
                // The second argument is true only when linked access, an assigned node and an
                // account snapshot are all present.
                ApplyServiceReply(reply, _linkedAccess != null && _assignedNode != null && _accountSnapshot != null);
                // _serviceState has already been trimmed and lowercased by ApplyServiceReply, so
                // plain equality is enough on this side of the check.
                if (string.Equals(previousState, "connected", StringComparison.OrdinalIgnoreCase)
                    && (_serviceState == "disconnected" || _serviceState == "failed"))
                {
                    // The account refresh runs in the background and is not awaited. The
                    // block-reason check below uses the snapshot already held at this moment.
                    ObserveBackground(RefreshAccountSnapshotAsync(), "account_after_runtime_disconnect");
                    if (_accountSnapshot != null)
                    {
                        // A non-null reason goes to UpdateTopStatus with "red", which shows the
                        // connection alert, and it is also logged as an error event.
                        var blockReason = DirectAccessBlockReason(_accountSnapshot);
                        if (blockReason != null)
                        {
                            UpdateTopStatus(blockReason, "red");
                            AddEvent("Доступ", blockReason, "error");
                        }
                    }
                }

                if (showEvent)
                {
                    AddEvent("Runtime", "Состояние: " + StateLabel(_serviceState) + ".", "info");
                }
            }
            catch (Exception exception)
            {
                // On failure the stage becomes "unreachable" while _serviceState is left as it
                // was. SetServiceVisual writes the settings and sidebar texts, and the next two
                // lines then overwrite both with the detail and a fixed error label.
                var detail = SafeMessage(exception.Message);
                _serviceStage = "unreachable";
                _serviceDiagnostic = SafeDiagnostic(detail);
                SetServiceVisual("Runtime не отвечает", connected: false, error: true);
                SettingsServiceText.Text = detail;
                SidebarServiceText.Text = "Runtime: ошибка";
                if (showEvent)
                {
                    AddEvent("Runtime", detail, "error");
                }
                UpdateOrbAvailability();
            }
            finally
            {
                _statusRefreshInFlight = false;
            }
        }

        private void ApplyServiceReply(TunnelServiceReply reply, bool readyForConnect)
        {
            // Normalises the reply state: null or blank becomes "disconnected", and " Connected "
            // becomes "connected".
            var state = (reply.State ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(state))
            {
                state = "disconnected";
            }

            _serviceState = state;
            // When the reply carries no stage, the normalised state is used as the stage.
            _serviceStage = string.IsNullOrWhiteSpace(reply.Stage) ? state : reply.Stage;
            _serviceDiagnostic = SafeDiagnostic(reply.Diagnostic);
            // The stored session totals are clamped at zero.
            _lastSessionRxBytes = Math.Max(0L, reply.RxBytes);
            _lastSessionTxBytes = Math.Max(0L, reply.TxBytes);
            SessionRxText.Text = FormatBytes(reply.RxBytes);
            SessionTxText.Text = FormatBytes(reply.TxBytes);

            if (state == "connected")
            {
                // ??= keeps the first connect time across repeated connected replies. Only
                // disconnected or failed clears it; connecting and disconnecting leave it as it
                // is.
                _connectedSince ??= DateTimeOffset.Now;
            }
            else if (state == "disconnected" || state == "failed")
            {
                // A finished or failed session zeroes the counters and their texts, whatever byte
                // counts the reply reported.
                _connectedSince = null;
                _lastSessionRxBytes = 0L;
                _lastSessionTxBytes = 0L;
                SessionRxText.Text = "0 Б";
                SessionTxText.Text = "0 Б";
            }

            // The node label changes only when the reply names a node, preferring the name over
            // the id. Otherwise the previous text stays.
            if (!string.IsNullOrWhiteSpace(reply.NodeName) || !string.IsNullOrWhiteSpace(reply.NodeId))
            {
                AssignedNodeText.Text = string.IsNullOrWhiteSpace(reply.NodeName) ? reply.NodeId : reply.NodeName;
            }

            // Maps state to the orb label; any state not listed, such as an unknown one, shows
            // "Подключить".
            OrbActionText.Text = state == "connected"
                ? "Подключено"
                : state == "connecting"
                    ? "Подключение…"
                    : state == "disconnecting"
                        ? "Отключение…"
                        : state == "failed"
                            ? "Повторить"
                            : "Подключить";
            OrbModeText.Text = ServerModePresentation.OrbLabel(_preferredMode, connected: state == "connected");

            // Connected is green, connecting is cyan, and failed is red with the alert shown.
            // Every other state, including disconnecting, shows blue with the "ready" text.
            if (state == "connected")
            {
                HideConnectionAlert();
                SetOrbAccent("green");
                SetServiceVisual("Runtime работает", connected: true, error: false);
            }
            else if (state == "connecting")
            {
                HideConnectionAlert();
                SetOrbAccent("cyan");
                SetServiceVisual("Runtime подключает туннель", connected: true, error: false);
            }
            else if (state == "failed")
            {
                // Falls back to a generic error text when the failed reply has no message.
                var err = string.IsNullOrWhiteSpace(reply.Message)
                    ? "Ошибка VPN."
                    : SafeMessage(reply.Message);
                ShowConnectionAlert(err);
                SetOrbAccent("red");
                SetServiceVisual("Runtime работает · туннель с ошибкой", connected: true, error: true);
            }
            else
            {
                HideConnectionAlert();
                SetOrbAccent("blue");
                SetServiceVisual("Runtime готов", connected: false, error: false);
            }

            // Overwrites the text SetServiceVisual just set. The reply message is shown only when
            // Ok is false and a message exists; otherwise the state label is shown.
            SettingsServiceText.Text = !reply.Ok && !string.IsNullOrWhiteSpace(reply.Message)
                ? SafeMessage(reply.Message)
                : "VPN runtime: " + StateLabel(state);
            SidebarServiceText.Text = "Runtime: " + StateLabel(state);

            // Runs last, so that session text and button availability see the final state fields.
            UpdateSessionText();
            UpdateOrbAvailability();
        }

        /// <summary>
        /// Sets state locally without a helper reply, so stage, diagnostic, counters and
        /// _connectedSince are untouched. Unlike ApplyServiceReply, "connecting" gets the blue
        /// accent here.
        /// </summary>
        private void ApplyClientState(string state, string detail)
        {
            _serviceState = state;
            OrbActionText.Text = state == "connected"
                ? "Подключено"
                : state == "connecting"
                    ? "Подключение…"
                    : state == "disconnecting"
                        ? "Отключение…"
                        : state == "failed"
                            ? "Повторить"
                            : "Подключить";
            SetOrbAccent(state == "failed" ? "red" : state == "connected" ? "green" : "blue");
            if (state == "failed")
            {
                ShowConnectionAlert(detail);
            }
            else
            {
                HideConnectionAlert();
            }
            UpdateOrbAvailability();
        }

        private void SetConnectStage(string text)
        {
            // Progress text is applied only while a tunnel operation is busy.
            if (!_tunnelBusy)
            {
                return;
            }

            // While cancelling, the label is pinned to "Отменяю…" so that later stage updates from
            // the connect flow cannot overwrite it.
            if (string.Equals(_tunnelBusyOperation, "cancelling", StringComparison.OrdinalIgnoreCase))
            {
                OrbActionText.Text = "Отменяю…";
                return;
            }

            OrbActionText.Text = text;
        }

        /// <summary>
        /// Records the busy operation only while busy. Connecting hides the spinner, shows the
        /// cancel hint and keeps the orb enabled so a click can cancel. Any other busy operation
        /// shows the spinner instead.
        /// </summary>
        private void SetTunnelBusy(bool busy, string? state = null)
        {
            _tunnelBusy = busy;
            _tunnelBusyOperation = busy ? state : null;
            var connecting = busy
                && string.Equals(state, "connecting", StringComparison.OrdinalIgnoreCase);

            OrbBusyRing.IsActive = busy && !connecting;
            OrbBusyRing.Visibility = busy && !connecting ? Visibility.Visible : Visibility.Collapsed;
            OrbCancelHintText.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
            RefreshDirectButton.IsEnabled = !busy;
            // The server list stays locked when it has one item or fewer.
            ServerComboBox.IsEnabled = !busy && ServerComboBox.Items.Count > 1;

            if (connecting)
            {
                // Starts the animation timer only if it is not already running, so repeated calls
                // do not restart it.
                if (!_orbConnectAnimationTimer.IsEnabled)
                {
                    _orbConnectAnimationTimer.Start();
                }

                ConnectOrbButton.IsEnabled = true;
                OrbActionText.Text = "Подключаю…";
                SetOrbAccent("cyan");
            }
            else
            {
                if (_orbConnectAnimationTimer.IsEnabled)
                {
                    _orbConnectAnimationTimer.Stop();
                }

                // Whenever the connect animation is not running, the ring and dash go back to
                // these fixed opacities.
                OrbAccentRing.Opacity = 0.96;
                OrbAccentDash.Opacity = 0.88;
                if (busy)
                {
                    // When the policy allows a connect to be queued for this operation, the orb
                    // stays clickable until a connect has been requested. After that it is
                    // disabled and the label says it will connect after disconnecting.
                    var disconnecting = TunnelTogglePolicy.ShouldQueueConnect(state);
                    ConnectOrbButton.IsEnabled = disconnecting && !_connectAfterDisconnectRequested;
                    if (disconnecting)
                    {
                        OrbActionText.Text = _connectAfterDisconnectRequested ? "Включу после отключения…" : "Отключаю…";
                    }
                }
                else
                {
                    // Leaving the busy state hands button enablement back to
                    // UpdateOrbAvailability.
                    UpdateOrbAvailability();
                }
            }
        }

        private void UpdateOrbAvailability()
        {
            // The orb is enabled to cancel a running connect, to queue a connect during a
            // policy-approved operation, or when idle and not disconnecting. For example, idle
            // with state "disconnecting" disables it.
            var connectingCancel = _tunnelBusy
                && string.Equals(_tunnelBusyOperation, "connecting", StringComparison.OrdinalIgnoreCase);
            var queueConnect = _tunnelBusy
                && TunnelTogglePolicy.ShouldQueueConnect(_tunnelBusyOperation)
                && !_connectAfterDisconnectRequested;
            var canToggleTunnel = queueConnect || connectingCancel || (!_tunnelBusy && _serviceState != "disconnecting");
            // Without linked access the enablement rule is the same, but the label becomes
            // "Привязать ПК" unless a link operation is running.
            if (_linkedAccess is null)
            {
                ConnectOrbButton.IsEnabled = canToggleTunnel;
                if (!_linkBusy)
                {
                    OrbActionText.Text = "Привязать ПК";
                }

                return;
            }

            ConnectOrbButton.IsEnabled = canToggleTunnel;
        }

        private void NavButton_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a string navigate; the tag is the page name.
            if (sender is Button { Tag: string page })
            {
                NavigateTo(page);
            }
        }

        private void NavigateTo(string page)
        {
            // Each page is visible only when its name matches. An unknown name hides all four
            // pages, shows the home title and leaves no nav button active.
            HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
            AccountPage.Visibility = page == "account" ? Visibility.Visible : Visibility.Collapsed;
            if (page == "account")
            {
                // Devices are reloaded each time the account page is shown. The task is discarded,
                // not awaited.
                _ = RefreshDevicesAsync();
            }
            EventsPage.Visibility = page == "events" ? Visibility.Visible : Visibility.Collapsed;
            SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
            (PageTitleText.Text, PageSubtitleText.Text) = page switch
            {
                "account" => ("Личный кабинет", "Аккаунт, трафик и устройства"),
                "events" => ("События", "Локальная диагностика Windows-клиента"),
                "settings" => ("Настройки", "Windows runtime и права для системного TUN"),
                _ => ("Главная", "Подключение и состояние TunFox"),
            };

            SetNavVisual(HomeNavButton, page == "home");
            SetNavVisual(AccountNavButton, page == "account");
            SetNavVisual(EventsNavButton, page == "events");
            SetNavVisual(SettingsNavButton, page == "settings");
        }

        private static void SetNavVisual(Button button, bool active)
        {
            // Every property is set on each call, so active and inactive buttons differ only in
            // brushes. The border stays 1 thick in both states, so switching does not change the
            // button's size.
            button.MinHeight = 48;
            button.Padding = new Thickness(2, 6, 2, 6);
            button.CornerRadius = new CornerRadius(14);
            button.Foreground = Brush(active ? "BrandCyanBrush" : "BrandTextSecondaryBrush");
            button.Background = Brush(active ? "BrandNavActiveBrush" : "BrandTransparentBrush");
            button.BorderThickness = new Thickness(1);
            button.BorderBrush = Brush(active ? "BrandCyanBrush" : "BrandTransparentBrush");
        }

        private static Brush Brush(string key)
        {
            // Looks the brush up by key in the application resources and casts it to Brush.
            return (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
        }

        private void UpdateTopStatus(string text, string accent)
        {
            // Only "red" (any case) shows the banner with the text. Any other accent hides the
            // banner and ignores the text.
            if (string.Equals(accent, "red", StringComparison.OrdinalIgnoreCase))
            {
                ShowConnectionAlert(text);
                return;
            }

            HideConnectionAlert();
        }

        private void ShowConnectionAlert(string text)
        {
            var message = SafeMessage(text);
            // A message that is blank after SafeMessage is replaced with a generic connection
            // error.
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Ошибка подключения.";
            }

            ConnectionAlertText.Text = message;
            ConnectionAlertBanner.Visibility = Visibility.Visible;
            // Stop then Start restarts the alert timer's interval for each new message.
            _connectionAlertTimer.Stop();
            _connectionAlertTimer.Start();
        }

        private void HideConnectionAlert()
        {
            _connectionAlertTimer.Stop();
            ConnectionAlertBanner.Visibility = Visibility.Collapsed;
        }

        private void SetOrbAccent(string accent)
        {
            var brush = AccentBrush(accent);
            ConnectOrbButton.BorderBrush = brush;
            OrbAccentRing.Stroke = brush;
            OrbAccentDash.Stroke = brush;
            OrbPowerGlyph.Foreground = brush;
            OrbModeText.Foreground = brush;
            // Green shows the connected halo and cyan the connecting halo. Every other accent
            // shows the idle halo, which red dims to 0.25.
            OrbHaloConnected.Visibility = accent == "green" ? Visibility.Visible : Visibility.Collapsed;
            OrbHaloConnecting.Visibility = accent == "cyan" ? Visibility.Visible : Visibility.Collapsed;
            OrbHaloIdle.Visibility = accent == "green" || accent == "cyan" ? Visibility.Collapsed : Visibility.Visible;
            OrbHaloIdle.Opacity = accent == "red" ? 0.25 : 0.82;
        }

        private void SetServiceVisual(string text, bool connected, bool error)
        {
            ServiceStateText.Text = text;
            SidebarServiceText.Text = "Runtime: " + text;
            SettingsServiceText.Text = text;
            // Error takes priority: red, then green when connected, otherwise cyan.
            ServiceDot.Fill = error ? Brush("BrandRedBrush") : connected ? Brush("BrandGreenBrush") : Brush("BrandCyanBrush");
        }

        private static Brush AccentBrush(string accent)
        {
            // Any accent name not listed, including "blue", falls back to the blue brush.
            return accent switch
            {
                "green" => Brush("BrandGreenBrush"),
                "cyan" => Brush("BrandCyanBrush"),
                "violet" => Brush("BrandVioletBrush"),
                "amber" => Brush("BrandAmberBrush"),
                "red" => Brush("BrandRedBrush"),
                _ => Brush("BrandBlueBrush"),
            };
        }

        private void AddEvent(string title, string detail, string severity = "info")
        {
            var safeDetail = SafeMessage(detail);
            // The timestamp uses local time formatted as HH:mm:ss.
            var item = new ClientEventItem(DateTime.Now.ToString("HH:mm:ss"), title, safeDetail, severity);
            // The newest entry goes first, and the oldest are trimmed from the end until 200
            // remain.
            Events.Insert(0, item);
            while (Events.Count > 200)
            {
                Events.RemoveAt(Events.Count - 1);
            }
            LastEventTitleText.Text = title;
            LastEventDetailText.Text = safeDetail;
        }

        private void ClearEventsButton_Click(object sender, RoutedEventArgs e)
        {
            Events.Clear();
            // Clearing immediately logs one event, so the list holds a single entry afterwards and
            // the last-event texts are refreshed.
            AddEvent("События", "Журнал очищен пользователем.", "info");
        }
    }
}
