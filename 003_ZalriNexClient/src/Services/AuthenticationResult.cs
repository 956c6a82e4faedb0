namespace ZalriNex.Client.Services;

/// <summary>Outcome of accepting a sign-in link.</summary>
public sealed record AuthenticationResult(bool Success, string Message);
