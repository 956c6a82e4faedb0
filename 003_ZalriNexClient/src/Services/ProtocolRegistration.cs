/*
 * Manages a per-user URL scheme handler under the current user's Software\Classes key that points
 * at the running executable. Register writes the scheme key, its icon and the open command,
 * quoting %1 so the whole URL arrives as one argument. IsRegistered counts the scheme only when
 * that command contains the current path. Unregister deletes the whole tree and does nothing if it
 * is absent.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace ZalriNex.Client.Services;

public static class ProtocolRegistration
{
    private const string ProtocolKeyPath = @"Software\Classes\zalrinex";

    /// <summary>
    /// Falls back to the main module's file name, then to an empty string. Register rejects the
    /// empty string, but IsRegistered would match any non-blank command with it, because Contains
    /// of an empty string is true.
    /// </summary>
    public static string ExecutablePath => Environment.ProcessPath
        ?? Process.GetCurrentProcess().MainModule?.FileName
        ?? string.Empty;

    public static bool IsRegistered()
    {
        using var commandKey = Registry.CurrentUser.OpenSubKey($@"{ProtocolKeyPath}\shell\open\command");

        var command = commandKey?.GetValue(null) as string;
        return !string.IsNullOrWhiteSpace(command) &&
               command.Contains(ExecutablePath, StringComparison.OrdinalIgnoreCase);
    }

    public static void Register()
    {
        var executablePath = ExecutablePath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new InvalidOperationException("The client executable path could not be resolved.");
        }

        using var protocolKey = Registry.CurrentUser.CreateSubKey(ProtocolKeyPath);

        protocolKey.SetValue(null, "URL:ZalriNex Protocol");
        protocolKey.SetValue("URL Protocol", string.Empty);

        using var iconKey = protocolKey.CreateSubKey("DefaultIcon");
        iconKey.SetValue(null, $"\"{executablePath}\",0");

        using var commandKey = protocolKey.CreateSubKey(@"shell\open\command");
        commandKey.SetValue(null, $"\"{executablePath}\" \"%1\"");
    }

    public static void Unregister()
    {
        Registry.CurrentUser.DeleteSubKeyTree(ProtocolKeyPath, throwOnMissingSubKey: false);
    }
}
