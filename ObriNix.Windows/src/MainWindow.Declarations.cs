/*
 * Part of the main window class: it holds three timing constants for client update handling and a
 * small record that pairs resolved bypass prefixes with domain bypass rules.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json;
using ObriNix.Windows.Core.Api;
using ObriNix.Windows.Core.Network;
using ObriNix.Windows.Core.Service;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using MicrosoftStorage = Microsoft.Windows.Storage;
using Windows.Foundation;

namespace ObriNix.Windows;

public sealed partial class MainWindow : Window
{
    private static readonly TimeSpan CLIENT_UPDATE_PERIODIC_INTERVAL = TimeSpan.FromHours(1);
    private static readonly TimeSpan CLIENT_UPDATE_CONNECT_FRESHNESS = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan CLIENT_UPDATE_SNOOZE_INTERVAL = TimeSpan.FromHours(1);

    /// <summary>
    /// Immutable record; its generated equality compares Domains with the list's own Equals, so two
    /// plans holding separate lists of identical rules count as equal only if that list type
    /// overrides Equals.
    /// </summary>
    private sealed record ResolvedBypassPlan(
        ResolvedBypassPrefixes Prefixes,
        IReadOnlyList<BypassDomainRule> Domains);
}
