namespace ZalriNex.Client.ViewModels;

/// <summary>A transient notification the view should surface.</summary>
public sealed record ClientNotification(string Title, string Message, bool IsError);
