using System.Security.Authentication;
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
            HttpRequestException { InnerException: AuthenticationException } =>
                "The secure connection to the ZalriNex service failed. Check the API URL or allow insecure TLS in Settings.",
            HttpRequestException http => "The ZalriNex service could not be reached: " + http.Message,
            TaskCanceledException or TimeoutException => "The request timed out. Try again.",
            FileNotFoundException file => $"The file '{file.FileName}' was not found.",
            AggregateException { InnerException: { } inner } => Describe(inner),
            _ => exception.Message,
        };
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
