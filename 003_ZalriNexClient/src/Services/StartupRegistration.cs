/*
 * Turns launch at sign-in on or off by writing or deleting a value under the current user's Run
 * key. It reuses the executable path resolved by ProtocolRegistration.
 */
using Microsoft.Win32;
using System;

namespace ZalriNex.Client.Services;

public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ZalriNex";

    public static bool IsEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var command = runKey?.GetValue(ValueName) as string;

        // Any non-empty value counts as enabled, even one that points at another executable.
        return !string.IsNullOrEmpty(command);
    }

    public static void SetEnabled(bool enabled)
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);

        if (!enabled)
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var executablePath = ProtocolRegistration.ExecutablePath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new InvalidOperationException("The client executable path could not be resolved.");
        }

        // Quoting keeps a path with spaces as one token, and each startup launch passes
        // --minimized.
        runKey.SetValue(ValueName, $"\"{executablePath}\" --minimized");
    }
}
