/*
 * Turns a binary SII payload into bytes by calling the native DecodeMemory export twice: first
 * with no output buffer to learn the decoded size, then with a buffer of that size. Platform and
 * pointer-size checks run before any native call. The size reported by the library is checked
 * against the caller's limit before any buffer is allocated. Failures to load the library or find
 * its entry point become format exceptions. A plain-text result returns the input unchanged, and
 * every other non-success code raises SiiSavegameFormatException.
 */
using System.Runtime.InteropServices;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Native binary SII decoder (SII_Decrypt.dll) for 64 bit Windows.
/// </summary>
internal static class BinarySiiDecoder
{
    private const string LibraryName = "SII_Decrypt.dll";

    private const int ResultSuccess = 0;

    private const int ResultPlainText = 1;
    private const int ResultEncrypted = 2;

    private const int ResultFormatUnknown = 10;
    private const int ResultTooFewData = 11;
    private const int ResultBufferTooSmall = 12;

    /// <summary>
    /// Calls DecodeMemory. <c>outputBuffer</c> may be <see langword="null"/>
    /// to query the required size.
    /// </summary>
    [DllImport(LibraryName, EntryPoint = "DecodeMemory", CallingConvention = CallingConvention.StdCall)]
    private static extern int DecodeMemory(
        byte[] input,
        nuint inputSize,
        byte[]? output,
        ref nuint outputSize);

    /// <summary>
    /// Looks only at the four-byte signature, so a payload shorter than four bytes is never treated
    /// as binary.
    /// </summary>
    public static bool IsBinary(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4)
        {
            return false;
        }

        // Binary SII starts with 'BSII' or 'SIIB'.
        return
            payload[0] == 'B' &&
            payload[1] == 'S' &&
            payload[2] == 'I' &&
            payload[3] == 'I'
            ||
            payload[0] == 'S' &&
            payload[1] == 'I' &&
            payload[2] == 'I' &&
            payload[3] == 'B';
    }

    public static byte[] Decode(ReadOnlySpan<byte> payload, long maxDecodedSize)
    {
        if (payload.Length == 0)
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.EncryptedOrBinarySavegame,
                "The binary SII payload is empty.");
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.UnsupportedFormat,
                "Binary SII savegames can only be decoded on Windows.");
        }

        // An 8-byte pointer means a 64-bit process; any other process size stops here with
        // UnsupportedFormat instead of reaching the native call.
        if (IntPtr.Size != 8)
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.UnsupportedFormat,
                "Binary SII savegames require the 64-bit ZalriNex client.");
        }

        // The P/Invoke signature takes byte[], so the span is copied once; the same array is
        // passed to both native calls and is what a plain-text result returns.
        var input = payload.ToArray();
        var inputSize = (nuint)input.Length;

        nuint reportedSize = 0;

        int result;

        try
        {
            // Size query: with a null output buffer, the library reports the needed decoded length
            // through reportedSize.
            result = DecodeMemory(input, inputSize, null, ref reportedSize);
        }
        catch (DllNotFoundException exception)
        {
            throw MissingLibrary(exception);
        }
        catch (BadImageFormatException exception)
        {
            throw MissingLibrary(exception);
        }
        catch (EntryPointNotFoundException exception)
        {
            throw MissingLibrary(exception);
        }

        // A plain-text payload needs no decoding; return the input unchanged.
        if (result == ResultPlainText)
        {
            return input;
        }

        if (result == ResultEncrypted)
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.EncryptedOrBinarySavegame,
                "The binary SII payload is still encrypted. " +
                "Decrypt the ScsC container before decoding it.");
        }

        if (result != ResultSuccess)
        {
            throw DecodeFailed(result);
        }

        var reportedBytes = reportedSize.ToUInt64();

        // A zero size is rejected, and a negative limit is clamped to 0, which rejects every size.
        // With the default 512 MiB limit, a reported 600 MiB fails here before anything is
        // allocated.
        if (reportedBytes == 0 ||
            reportedBytes > (ulong)Math.Max(maxDecodedSize, 0))
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.UnsupportedFormat,
                $"The decoded binary SII payload is {reportedBytes:N0} bytes, which " +
                $"exceeds the configured {maxDecodedSize:N0} byte limit.");
        }

        var output = new byte[(int)reportedBytes];

        // If the buffer was too small, resize it once and retry.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var outputSize = (nuint)output.Length;

            try
            {
                result = DecodeMemory(input, inputSize, output, ref outputSize);
            }
            catch (DllNotFoundException exception)
            {
                throw MissingLibrary(exception);
            }
            catch (BadImageFormatException exception)
            {
                throw MissingLibrary(exception);
            }
            catch (EntryPointNotFoundException exception)
            {
                throw MissingLibrary(exception);
            }

            if (result == ResultSuccess)
            {
                var outputBytes = outputSize.ToUInt64();

                // A reported size larger than the buffer, or zero, is treated as a broken result
                // rather than read past the buffer.
                if (outputBytes == 0 || outputBytes > (ulong)output.Length)
                {
                    throw new SiiSavegameFormatException(
                        SiiErrorCode.UnsupportedFormat,
                        "SII_Decrypt returned an invalid decoded payload size.");
                }

                // Trims the array to the bytes actually written. For example, a 1,000-byte buffer
                // with outputSize 900 becomes a 900-byte array.
                if ((int)outputBytes != output.Length)
                {
                    Array.Resize(ref output, (int)outputBytes);
                }

                return output;
            }

            // Any error other than ResultBufferTooSmall ends decoding at once, and so does a
            // too-small result on the second attempt.
            if (result != ResultBufferTooSmall || attempt == 1)
            {
                throw DecodeFailed(result);
            }

            var largerSize = outputSize.ToUInt64();

            if (largerSize == 0 ||
                largerSize > (ulong)Math.Max(maxDecodedSize, 0))
            {
                throw DecodeFailed(result);
            }

            output = new byte[(int)largerSize];
        }

        throw DecodeFailed(ResultBufferTooSmall);
    }

    /// <summary>
    /// All three load-time exceptions map to the same error code and message, and the original
    /// exception is kept as the inner exception.
    /// </summary>
    private static SiiSavegameFormatException MissingLibrary(Exception inner)
    {
        return new SiiSavegameFormatException(
            SiiErrorCode.EncryptedOrBinarySavegame,
            "The savegame is binary SII (BSII), but SII_Decrypt.dll could not " +
            "be loaded. Make sure the 64-bit SII_Decrypt.dll is next to " +
            "ZalriNex.Client.exe and reinstall the client if it is missing.",
            inner);
    }

    /// <summary>
    /// Known native codes get a readable phrase, and any other code is reported by its number.
    /// </summary>
    private static SiiSavegameFormatException DecodeFailed(int result)
    {
        var details = result switch
        {
            -1 => "the decoder reported a generic error",
            ResultFormatUnknown => "the payload format is unknown",
            ResultTooFewData => "the payload is too short",
            ResultBufferTooSmall => "the output buffer was too small",
            _ => $"the decoder returned code {result}",
        };

        return new SiiSavegameFormatException(
            SiiErrorCode.EncryptedOrBinarySavegame,
            "The binary SII savegame could not be decoded: " + details + ". " +
            "As a fallback, set 'uset g_save_format \"2\"' in the game's " +
            "config.cfg and create a new save, or update SII_Decrypt.");
    }
}
