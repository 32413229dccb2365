/*
 * Backs the main window's diagnostics button and its site-exclusion (bypass) controls. The copy
 * handler gathers build, runtime, account, event and log state into key=value text and puts it on
 * the clipboard. RefreshManagedExclusionsAsync fetches the mandatory exclusion policy, shows it,
 * and caches it in _managedExclusionPolicy. ResolveCurrentBypassPlanAsync fetches that policy only
 * while the cache is null, then merges it with the user rules from _userBypassStore into one
 * deduplicated plan. The add and remove handlers change only the in-memory UserBypassDomains
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using ObriNix.Windows.Core.Api;
using ObriNix.Windows.Core.Auth;
using ObriNix.Windows.Core.Diagnostics;
using ObriNix.Windows.Core.Models;
using ObriNix.Windows.Core.Network;
using ObriNix.Windows.Core.Service;
using ObriNix.Windows.Core.Storage;
using ObriNix.Windows.Device;
using ObriNix.Windows.Models;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace ObriNix.Windows;

public sealed partial class MainWindow : Window
{
    private void CopyDiagnosticsButton_Click(object sender, RoutedEventArgs e)
    {
        // Every account field falls back to "-" when _accountSnapshot is null, so a full report
        // can still be copied before any account data has loaded.
        var report = new StringBuilder();
        report.AppendLine("TunFox Windows diagnostics");
        report.AppendLine("version=" + WindowsProduct.DisplayVersion);
        report.AppendLine($"detailed_diagnostics={WindowsDiagnosticsConfig.DetailedDiagnosticsEnabled}");
        report.AppendLine($"os_version={Environment.OSVersion.VersionString}");
        report.AppendLine($"process_arch={RuntimeInformation.ProcessArchitecture}");
        report.AppendLine($"os_arch={RuntimeInformation.OSArchitecture}");
        report.AppendLine($"framework={RuntimeInformation.FrameworkDescription}");
        report.AppendLine($"app_base={AppContext.BaseDirectory}");
        // Integrity is checked over the application's base folder, and the detailed-diagnostics
        // flag is passed through.
        var integrity = FileIntegrityVerifier.Verify(
            AppContext.BaseDirectory,
            WindowsDiagnosticsConfig.DetailedDiagnosticsEnabled);
        report.AppendLine($"integrity={integrity.ToDiagnosticString()}");
        report.AppendLine($"runtime_task={SafeDiagnostic(ScheduledRuntimeTask.DescribeRunState(WindowsRuntimeIdentity.TaskName))}");
        report.AppendLine($"helper_startup={ReadHelperStartupDiagnosticForDiagnostics()}");
        report.AppendLine($"linked={_linkedAccess is not null}");
        report.AppendLine($"runtime_ready={_helperClient.IsReady}");
        report.AppendLine($"runtime_state={_serviceState}");
        report.AppendLine($"runtime_stage={_serviceStage}");
        report.AppendLine($"runtime_detail={_serviceDiagnostic}");
        report.AppendLine($"node_id={_assignedNode?.Id ?? "-"}");
        report.AppendLine($"node_name={_assignedNode?.Name ?? "-"}");
        report.AppendLine($"plan={(_accountSnapshot is null ? "-" : BillingPlanLabel(_accountSnapshot))}");
        report.AppendLine($"billing_plan_code={_accountSnapshot?.BillingPlanCode ?? "-"}");
        report.AppendLine($"billing_plan_name={_accountSnapshot?.BillingPlanName ?? "-"}");
        report.AppendLine($"legacy_plan={_accountSnapshot?.Plan ?? "-"}");
        report.AppendLine($"billing_enforced={_accountSnapshot?.BillingEnforced.ToString() ?? "-"}");
        // RemainingBytes is itself nullable, so a missing snapshot and a null remaining value both
        // print as "-".
        report.AppendLine($"relay_used_bytes={_accountSnapshot?.Relay.UsedBytes.ToString() ?? "-"}");
        report.AppendLine($"relay_remaining_bytes={_accountSnapshot?.Relay.RemainingBytes?.ToString() ?? "-"}");
        report.AppendLine($"relay_kopecks_per_gib={_accountSnapshot?.Relay.KopecksPerGiB.ToString() ?? "-"}");
        report.AppendLine($"relay_bytes_month={_accountSnapshot?.RelayBytesMonth.ToString() ?? "-"}");
        report.AppendLine($"debited_kopecks_month={_accountSnapshot?.DebitedKopecksMonth.ToString() ?? "-"}");
        report.AppendLine($"direct_debited_kopecks_month={_accountSnapshot?.DirectDebitedKopecksMonth.ToString() ?? "-"}");
        report.AppendLine($"relay_debited_kopecks_month={_accountSnapshot?.RelayDebitedKopecksMonth.ToString() ?? "-"}");
        report.AppendLine($"session_rx_bytes={_lastSessionRxBytes}");
        report.AppendLine($"session_tx_bytes={_lastSessionTxBytes}");
        report.AppendLine($"direct_used_bytes={_accountSnapshot?.Direct.UsedBytes.ToString() ?? "-"}");
        report.AppendLine($"direct_remaining_bytes={_accountSnapshot?.Direct.RemainingBytes?.ToString() ?? "-"}");
        report.AppendLine($"balance_kopecks={_accountSnapshot?.BalanceKopecks.ToString() ?? "-"}");
        report.AppendLine($"direct_carryover_remaining_bytes={_accountSnapshot?.DirectCarryoverRemainingBytes.ToString() ?? "-"}");
        report.AppendLine($"direct_carryover_expires_at={_accountSnapshot?.DirectCarryoverExpiresAt ?? "-"}");
        report.AppendLine("events:");
        // Only the first 12 entries of Events go into the report, in the collection's own order.
        foreach (var item in Events.Take(12))
        {
            report.AppendLine($"{item.TimeText} {item.Title}: {item.Detail}");
        }
        report.AppendLine("last_crash:");
        // The numbers passed to the log readers are limits that keep the crash text and the log
        // tail from growing without bound in the clipboard payload.
        report.AppendLine(WindowsDiagnosticLog.ReadLastCrash(12_000));
        report.AppendLine("diagnostic_log_tail:");
        report.AppendLine(WindowsDiagnosticLog.ReadTail(80, 24_000));

        var package = new DataPackage();
        package.SetText(report.ToString());
        // The report is built as one string before it is placed on the clipboard, which replaces
        // whatever the clipboard held.
        Clipboard.SetContent(package);
        AddEvent("Диагностика", "Санитизированная диагностика скопирована в буфер обмена.", "success");
    }

    private async Task RefreshManagedExclusionsAsync(string serviceUrl, CancellationToken cancellationToken)
    {
        // The client is disposed as soon as this method returns.
        using var policyClient = new ProvisioningPolicyClient();
        // The result becomes the cache that ResolveCurrentBypassPlanAsync reuses. If the fetch
        // throws, the field and the expander keep their previous contents.
        _managedExclusionPolicy = await policyClient.FetchManagedExclusionsAsync(serviceUrl, cancellationToken);
        // Null arrays are treated as empty so the count and list still render. For example, 3
        // domains and 2 prefixes give a header count of 5 and five lines, with domains listed
        // before prefixes.
        var domains = _managedExclusionPolicy.Domains ?? Array.Empty<ManagedDomainRule>();
        var prefixes = _managedExclusionPolicy.IPPrefixes ?? Array.Empty<ManagedIPRule>();
        MandatoryBypassExpander.Header = $"Обязательные исключения от TunFox · {domains.Length + prefixes.Length}";
        MandatoryBypassItemsText.Text = string.Join(
            Environment.NewLine,
            domains.Select(static v => v.Domain).Concat(prefixes.Select(static v => v.Prefix)));
        // When both lists are empty, Join yields an empty string, so a placeholder line is shown
        // instead.
        if (string.IsNullOrWhiteSpace(MandatoryBypassItemsText.Text))
        {
            MandatoryBypassItemsText.Text = "Обязательных правил сейчас нет.";
        }
    }

    private async Task<ResolvedBypassPlan> ResolveCurrentBypassPlanAsync(
        StoredDeviceAccess access,
        CancellationToken cancellationToken)
    {
        // The policy is fetched only on first use and reused after that. A failed fetch propagates
        // its exception to the caller of this method.
        if (_managedExclusionPolicy is null)
        {
            await RefreshManagedExclusionsAsync(access.ServiceUrl, cancellationToken);
        }

        var userSettings = _userBypassStore.LoadSettings();
        // If the field is still null, an empty policy is used so that only the user rules apply.
        var managedPolicy = _managedExclusionPolicy ?? new ManagedExclusionPolicy(0, string.Empty, Array.Empty<ManagedDomainRule>(), Array.Empty<ManagedIPRule>());
        // User and managed domains are grouped case-insensitively. The group key keeps the first
        // spelling seen, which is the user's. Subdomains are included if any rule in the group
        // asks for them. For example, user "Example.ru" without subdomains plus managed
        // "example.ru" with subdomains become one rule, "Example.ru" with subdomains. Sorting
        // gives a stable order.
        var domainRules = userSettings.Domains
            .Select(rule => new BypassDomainRule(rule.Domain, rule.IncludeSubdomains))
            .Concat((managedPolicy.Domains ?? Array.Empty<ManagedDomainRule>()).Select(rule => new BypassDomainRule(rule.Domain, rule.IncludeSubdomains)))
            .GroupBy(rule => rule.Domain, StringComparer.OrdinalIgnoreCase)
            .Select(group => new BypassDomainRule(group.Key, group.Any(rule => rule.IncludeSubdomains)))
            .OrderBy(rule => rule.Domain, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Prefixes are deduplicated only as text, ignoring case. The normalizer then resolves the
        // merged list into separate IPv4 and IPv6 sets.
        var resolvedPrefixes = await BypassRuleNormalizer.ResolveExplicitPrefixesAsync(
            userSettings.Prefixes
                .Concat((managedPolicy.IPPrefixes ?? Array.Empty<ManagedIPRule>()).Select(v => v.Prefix))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            cancellationToken);
        // The logged counts are taken after merging, so they are the deduplicated totals actually
        // applied.
        AddEvent(
            "Исключения",
            $"Применено: {domainRules.Length} сайтов через DNS-aware bypass, {resolvedPrefixes.IPv4.Count + resolvedPrefixes.IPv6.Count} явных IP/CIDR.",
            "info");
        return new ResolvedBypassPlan(resolvedPrefixes, domainRules);
    }

    private void AddUserBypassDomainButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The text box goes through the same normalizer used for user rules. Anything other
            // than exactly one domain and no prefixes is rejected, for example two domains or a
            // bare IP address.
            var rules = BypassRuleNormalizer.NormalizeUserLines(UserBypassDomainTextBox.Text);
            if (rules.Domains.Count != 1 || rules.Prefixes.Count != 0)
            {
                throw new FormatException("Укажите один домен, например example.ru.");
            }

            var domain = rules.Domains[0];
            // The duplicate check ignores case, matching how domains are grouped when the plan is
            // resolved.
            if (UserBypassDomains.Any(item => string.Equals(item.Domain, domain, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Этот сайт уже добавлен.");
            }

            // Domains added here always include their subdomains.
            UserBypassDomains.Add(new UserBypassDomainItem(domain, true));
            UserBypassDomainTextBox.Text = string.Empty;
            UserBypassValidationText.Foreground = Brush("BrandTextSecondaryBrush");
            UserBypassValidationText.Text = "Сайт добавлен. Нажмите «Сохранить исключения», чтобы применить изменения.";
        }
        catch (Exception exc)
        {
            // Every failure, including exceptions from the normalizer, is shown in red through
            // SafeMessage instead of escaping the click handler. The typed text stays in the box
            // so it can be corrected.
            UserBypassValidationText.Foreground = Brush("BrandRedBrush");
            UserBypassValidationText.Text = SafeMessage(exc.Message);
        }
    }

    private void RemoveUserBypassDomainButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the domain to remove, and any other sender is ignored.
        if (sender is not Button { Tag: string domain })
        {
            return;
        }
        var item = UserBypassDomains.FirstOrDefault(candidate => string.Equals(candidate.Domain, domain, StringComparison.OrdinalIgnoreCase));
        // A domain that is already gone is tolerated, and the "list changed" message is still
        // shown.
        if (item is not null)
        {
            UserBypassDomains.Remove(item);
        }
        UserBypassValidationText.Foreground = Brush("BrandTextSecondaryBrush");
        UserBypassValidationText.Text = "Список изменён. Нажмите «Сохранить исключения», чтобы применить изменения.";
    }
}
