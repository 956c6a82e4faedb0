/*
 * Maps known exception types to a message, adding the SII error code in parentheses. It then
 * collapses every run of whitespace, newlines included, to one space so the result fits on one
 * line.
 */
using VtcFleetSync.Sii;

namespace ZalriNex.Core.Services;

/// <summary>Turns the errors the services throw into one readable line.</summary>
public static class ErrorText
{
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var text = exception switch
        {
            SiiException sii => $"{sii.Message} ({sii.Code})",
            HttpRequestException http => "The ZalriNex service could not be reached: " + http.Message,
            TaskCanceledException or TimeoutException => "The request timed out. Try again.",
            _ => exception.Message,
        };
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
