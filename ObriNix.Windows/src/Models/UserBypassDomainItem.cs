namespace ObriNix.Windows.Models;

/// <summary>One of the user's sites in the exclusions list.</summary>
public sealed record UserBypassDomainItem(string Domain, bool IncludeSubdomains);
