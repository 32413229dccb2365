/*
 * Holds the shared window state for this part of MainWindow: busy flags, cached account, policy
 * and node data, cancellation sources, traffic counters and update status. It also handles two
 * device buttons: one opens the account view with the devices section collapsed, the other
 * refreshes the device list.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using ObriNix.Windows.Core.Models;
using ObriNix.Windows.Models;
using ObriNix.Windows.Updates;
using Windows.Graphics;

namespace ObriNix.Windows;

public sealed partial class MainWindow : Window
{
    private bool _devicesRefreshBusy;
    private bool _devicesActionBusy;
    private bool _devicesSectionExpanded;
    /// <summary>
    /// Nullable, so an unknown count or limit stays distinct from a real zero.
    /// </summary>
    private int? _devicesCount;
    private int? _devicesLimit;

    /// <summary>
    /// Win32 call that returns the window's DPI, where 96 means 100% scaling; it returns 0 for an
    /// invalid handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);
    private void HomeDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        NavigateTo("account");
        // Runs after the navigation, so the account view opens with the devices section folded.
        SetDevicesSectionExpanded(false);
    }

    private const int ACCOUNT_REFRESH_INTERVAL_TICKS = 15;
    /// <summary>
    /// The tunnel and latency work use separate sources, so cancelling one leaves the other
    /// running.
    /// </summary>
    private CancellationTokenSource? _tunnelCts;
    private StoredDeviceAccess? _linkedAccess;
    private AccountAccessSnapshot? _accountSnapshot;
    private ManagedExclusionPolicy? _managedExclusionPolicy;
    private NodePolicy? _currentPolicy;
    private NodePolicyNode? _assignedNode;
    private string? _preferredNodeId;
    private CancellationTokenSource? _latencyCts;
    /// <summary>
    /// These are long because an int would overflow after about 2 GiB (2,147,483,647 bytes) of
    /// session traffic.
    /// </summary>
    private long _lastSessionRxBytes;
    private long _lastSessionTxBytes;
    private bool _closed;
    private bool _suppressServerSelection;
    private bool _statusRefreshInFlight;
    private bool _connectedProbeInFlight;
    private bool _accountRefreshInFlight;
    private int _accountRefreshTicks;
    private bool _tunnelBusy;
    private string? _tunnelBusyOperation;
    private bool _connectAfterDisconnectRequested;
    private double _orbConnectAnimationAngle;
    private bool _linkBusy;
    private DateTimeOffset? _connectedSince;
    private AppWindow? _appWindow;
    /// <summary>
    /// Stays IntPtr.Zero until it is assigned.
    /// </summary>
    private IntPtr _windowHandle;
    private bool _clampingWindowSize;
    private ClientUpdateRelease? _clientUpdateRelease;
    private bool _clientUpdateChecking;
    private bool _clientUpdateInstalling;
    private bool _clientUpdateLaunchingInstaller;
    private bool _initialActivationComplete;
    private const int NODE_LATENCY_REFRESH_MS = 5000;
    private bool _paymentBusy;

    /// <summary>
    /// Event handlers must return void, so any exception from RefreshDevicesAsync is raised on the
    /// UI context rather than returned to a caller.
    /// </summary>
    private async void DevicesRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDevicesAsync();
    }
}
