/*
 * Loads a savegame file from disk, removes any ScsC encryption and binary SII encoding, and
 * returns the UTF-8 SiiNunit text with its parsed document and the details needed to write it
 * back. LoadAsync checks the options and the file size, reads all bytes and hashes them. It then
 * sends the bytes through the decryptor and the binary decoder, decodes them as strict UTF-8,
 * checks the header and parses. Unencrypted text that is not binary is first screened for other
 * known signatures and UTF-16 byte order marks. EncodeText reverses the text step for output.
 */
using System.Security.Cryptography;
using System.Text;
using VtcFleetSync.Sii.Parsing;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Loads ETS2 savegames and normalizes optional SCS encryption/compression layers.
/// This reader supports decrypted SiiNunit text savegames directly, binary SII
/// savegames, and the ScsC envelope.
/// </summary>
internal static class SavegameFileReader
{
    /// <summary>
    /// Detected at the start of the decoded payload, recorded in HasUtf8Bom and skipped rather than
    /// decoded.
    /// </summary>
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// The size limit is applied to the file on disk and is also passed to the decryptor and the
    /// decoder to bound the expanded payload. A missing file throws FileNotFoundException, an IO or
    /// access failure throws SiiException with ReadFailed, and oversized or unrecognized content
    /// throws SiiSavegameFormatException.
    /// </summary>
    public static async Task<LoadedSavegame> LoadAsync(
        string path,
        Ets2SavegameOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(options);
        // A zero or negative limit would reject every file, so it is treated as an argument error
        // rather than a format error.
        if (options.MaxSavegameSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "MaxSavegameSizeBytes must be greater than zero.");
        }

        var fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The savegame file does not exist.", fullPath);
        }

        // Compared with FileInfo.Length before reading, so an oversized file is refused without
        // loading it into memory.
        if (info.Length > options.MaxSavegameSizeBytes)
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.UnsupportedFormat,
                $"The savegame is {info.Length:N0} bytes, exceeding the configured {options.MaxSavegameSizeBytes:N0} byte limit.");
        }

        byte[] originalBytes;
        try
        {
            originalBytes = await File.ReadAllBytesAsync(fullPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SiiException(SiiErrorCode.ReadFailed, $"Could not read savegame '{fullPath}': {ex.Message}", ex);
        }

        // The hash covers the bytes exactly as stored on disk, before decryption or decoding, and
        // is a 64-character lowercase hex string.
        var sha256 = Convert.ToHexString(SHA256.HashData(originalBytes)).ToLowerInvariant();
        // The ScsC signature is tested first, then binary SII on the decrypted bytes; unencrypted
        // input goes to the binary test and then to the plain header checks. originalBytes is
        // reassigned at each stage, so later steps see only the innermost payload.
        var wasEncrypted = ScsCSavegameDecryptor.HasSignature(originalBytes);
        var binaryInput = false;
        if (wasEncrypted)
        {
            originalBytes = ScsCSavegameDecryptor.Decrypt(originalBytes, options.MaxSavegameSizeBytes);
            if (BinarySiiDecoder.IsBinary(originalBytes))
            {
                binaryInput = true;
                originalBytes = BinarySiiDecoder.Decode(originalBytes, options.MaxSavegameSizeBytes);
            }
            else
            {
                InspectDecryptedPayload(originalBytes);
            }
        }
        else if (BinarySiiDecoder.IsBinary(originalBytes))
        {
            binaryInput = true;
            originalBytes = BinarySiiDecoder.Decode(originalBytes, options.MaxSavegameSizeBytes);
        }
        else
        {
            InspectPlainHeader(originalBytes);
        }

        // For example, a payload of the three BOM bytes followed by "SiiNunit" is decoded from
        // offset 3, so the text starts with 'S'.
        var hasBom = originalBytes.AsSpan().StartsWith(Utf8Bom);
        var prefixLength = hasBom ? Utf8Bom.Length : 0;
        string text;
        try
        {
            // With throwOnInvalidBytes set, malformed sequences raise an exception instead of
            // becoming replacement characters, which is how leftover encrypted or binary data
            // shows up here.
            text = new UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(originalBytes, prefixLength, originalBytes.Length - prefixLength);
        }
        catch (DecoderFallbackException ex)
        {
            var message = wasEncrypted
                ? "The decrypted ScsC payload is not valid UTF-8 text."
                : "The savegame is not valid UTF-8 text.";
            throw new SiiSavegameFormatException(
                SiiErrorCode.EncryptedOrBinarySavegame,
                message + " It may still be encrypted or in the binary BSII format.",
                ex);
        }

        // Runs before parsing, so a file that is not a savegame fails with a specific message
        // rather than a parser error.
        EnsureSiiNunit(text, fullPath);

        SiiDocument document;
        try
        {
            document = SiiParser.Parse(text, fullPath);
        }
        catch (SiiParseException)
        {
            throw;
        }

        // Newline is CRLF if any CRLF appears anywhere in the text and LF otherwise; a file with
        // one "\r\n" among many "\n" lines records "\r\n".
        return new LoadedSavegame
        {
            FullPath = fullPath,
            Text = text,
            HasUtf8Bom = hasBom,
            Newline = text.Contains("\r\n", StringComparison.Ordinal)
                ? "\r\n"
                : "\n",
            Sha256 = sha256,
            WasEncrypted = wasEncrypted,
            WasBinary = binaryInput,
            Document = document
        };
    }

    /// <summary>
    /// Runs only for unencrypted input that BinarySiiDecoder did not accept. It reads the first
    /// four bytes as ASCII to reject the SrcC header and binary SII signatures, then checks for
    /// UTF-16. Input shorter than four bytes skips the signature tests.
    /// </summary>
    private static void InspectPlainHeader(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 4)
        {
            var signature = Encoding.ASCII.GetString(bytes[..4]);
            if (signature == "SrcC")
            {
                throw new SiiSavegameFormatException(
                    SiiErrorCode.EncryptedOrBinarySavegame,
                    "The savegame uses the unsupported encrypted header 'SrcC'. Only ScsC-encrypted and plain SiiNunit savegames are supported.");
            }

            if (signature is "BSII" or "SIIB")
            {
                throw new SiiSavegameFormatException(
                    SiiErrorCode.EncryptedOrBinarySavegame,
                    "The savegame is in SCS's binary SII format. Decode it to SiiNunit text with SII_Decrypt or a compatible BSII decoder first.");
            }
        }

        RejectUtf16(bytes);
    }

    /// <summary>
    /// Counterpart for a decrypted ScsC payload that BinarySiiDecoder did not accept; its message
    /// explains how to get a text save instead.
    /// </summary>
    private static void InspectDecryptedPayload(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 4)
        {
            var signature = Encoding.ASCII.GetString(bytes[..4]);
            if (signature is "BSII" or "SIIB")
            {
                throw new SiiSavegameFormatException(
                    SiiErrorCode.EncryptedOrBinarySavegame,
                    "The ScsC container decrypted successfully, but it contains binary SII data (BSII), not SiiNunit text. Set 'uset g_save_format \"2\"' in the game's config.cfg and create a new save, or decode the payload with SII_Decrypt first.");
            }
        }

        RejectUtf16(bytes);
    }

    /// <summary>
    /// Matches the little-endian (FF FE) and big-endian (FE FF) UTF-16 byte order marks; empty or
    /// one-byte input passes.
    /// </summary>
    private static void RejectUtf16(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 2 &&
            ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF)))
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.UnsupportedFormat,
                "UTF-16 savegames are not supported. ETS2 savegames are UTF-8 SiiNunit text.");
        }
    }

    private static void EnsureSiiNunit(string text, string fullPath)
    {
        var offset = 0;
        var skippedComment = true;
        while (skippedComment)
        {
            skippedComment = false;
            while (offset < text.Length && (char.IsWhiteSpace(text[offset]) || text[offset] == '\uFEFF'))
            {
                offset++;
            }

            if (offset + 1 < text.Length && text[offset] == '/' && text[offset + 1] == '/')
            {
                // SkipLineComment stops on the newline without consuming it; the next pass's
                // whitespace skip moves past it.
                SkipLineComment(text, ref offset);
                skippedComment = true;
                continue;
            }

            if (offset < text.Length && text[offset] == '#')
            {
                SkipLineComment(text, ref offset);
                skippedComment = true;
                continue;
            }

            if (offset + 1 < text.Length && text[offset] == '/' && text[offset + 1] == '*')
            {
                var end = text.IndexOf("*/", offset + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    throw new SiiSavegameFormatException(
                        SiiErrorCode.UnsupportedFormat,
                        $"'{Path.GetFileName(fullPath)}' starts with an unterminated block comment. Only decrypted ETS2 game.sii text savegames are supported.");
                }

                offset = end + 2;
                skippedComment = true;
            }
        }

        if (!text.AsSpan(offset).StartsWith("SiiNunit", StringComparison.Ordinal))
        {
            throw new SiiSavegameFormatException(
                SiiErrorCode.UnsupportedFormat,
                $"'{Path.GetFileName(fullPath)}' does not start with 'SiiNunit'. Only decrypted ETS2 game.sii text savegames are supported.");
        }
    }

    private static void SkipLineComment(string text, ref int offset)
    {
        while (offset < text.Length && text[offset] is not '\n' and not '\r')
        {
            offset++;
        }
    }

    /// <summary>
    /// Emits the UTF-8 preamble only when includeUtf8Bom is true, so passing the loaded HasUtf8Bom
    /// keeps the file's BOM state unchanged.
    /// </summary>
    public static byte[] EncodeText(string text, bool includeUtf8Bom)
    {
        var encoding = new UTF8Encoding(includeUtf8Bom);
        var preamble = encoding.GetPreamble();
        var contentBytes = encoding.GetBytes(text);
        // GetBytes never includes the preamble, so a BOM has to be copied in front of the content
        // by hand.
        if (preamble.Length == 0)
        {
            return contentBytes;
        }

        var output = new byte[preamble.Length + contentBytes.Length];
        preamble.CopyTo(output, 0);
        contentBytes.CopyTo(output, preamble.Length);
        return output;
    }
}
