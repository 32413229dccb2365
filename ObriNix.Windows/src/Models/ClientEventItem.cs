namespace ObriNix.Windows.Models;

/// <summary>One line of the events page; Severity is info, success or error.</summary>
public sealed record ClientEventItem(string TimeText, string Title, string Detail, string Severity);
