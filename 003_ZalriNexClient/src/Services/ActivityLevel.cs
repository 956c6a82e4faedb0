/*
 * Four severity levels, declared in order: info, success, warning, error.
 */
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace ZalriNex.Client.Services;

public enum ActivityLevel
{
    Info,
    Success,
    Warning,
    Error
}
