/*
 * Turns an ScsC savegame back into its inner payload. It checks the signature and header length,
 * reads the declared decompressed size, decrypts the ciphertext after the header with AES-CBC, and
 * inflates the result as zlib. HasSignature is the cheap test callers use to choose this path.
 * Decrypt repeats it and reports every structural, padding or decompression failure as
 * SavegameDecryptionFailed. The declared size must fit within the caller's limit and then caps the
 * actual output.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace VtcFleetSync.Sii.Savegame;

/// <summary>
/// Decrypts ScsC savegames.
///
/// ScsC files start with a 56-byte unencrypted header:
/// <code>
///  offset  size  purpose
///  ------  ----  -------------------------------------------------
///       0     4  magic string "ScsC"
///      36    16  AES-CBC IV
///      52     4  uint32 LE: declared decompressed payload size in bytes
/// </code>
///
/// The ciphertext begins at offset 56 and is an AES-CBC encrypted zlib stream.
/// </summary>
internal static class ScsCSavegameDecryptor
{
    private const int SignatureLength = 4;
    private const int HmacLength = 32;
    private const int IvLength = 16;
    private const int DeclaredSizeLength = 4;
    private const int AesBlockSize = 16;
    /// <summary>
    /// Chunk size for reading the inflated stream: 81,920 bytes.
    /// </summary>
    private const int DefaultBufferSize = 1024 * 80;

    /// <summary>
    /// Size of the fixed ScsC header preceding the AES ciphertext.
    /// </summary>
    internal const int HeaderLength = 56;

    /// <summary>
    /// A u8 literal returns a span over constant data, so each access avoids an allocation.
    /// </summary>
    private static ReadOnlySpan<byte> Signature => "ScsC"u8;

    /// <summary>
    /// Assigned to Aes.Key; its 32-byte length selects AES-256.
    /// </summary>
    private static readonly byte[] KeyMaterial =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    ];

    /// <summary>
    /// Input shorter than four bytes, including empty input, returns false rather than throwing.
    /// </summary>
    public static bool HasSignature(ReadOnlySpan<byte> bytes)
    {
        return bytes.Length >= SignatureLength && bytes[..SignatureLength].SequenceEqual(Signature);
    }

    public static byte[] Decrypt(byte[] encryptedBytes, long maxDecompressedSize)
    {
        ArgumentNullException.ThrowIfNull(encryptedBytes);

        if (!HasSignature(encryptedBytes))
        {
            throw Invalid("The file does not start with the 'ScsC' signature.");
        }

        // The signature check alone passes a four-byte file, so the full 56-byte header is
        // required separately.
        if (encryptedBytes.Length < HeaderLength)
        {
            throw Invalid($"The encrypted header is truncated ({encryptedBytes.Length} bytes, " +
                $"but at least {HeaderLength} are required).");
        }

        var ciphertextLength = encryptedBytes.Length - HeaderLength;
        // CBC with PKCS7 padding always yields at least one whole block; a 100-byte file leaves 44
        // bytes and is rejected, while 88 bytes leaves 32 and passes.
        if (ciphertextLength == 0 || ciphertextLength % AesBlockSize != 0)
        {
            throw Invalid($"The ciphertext length ({ciphertextLength} bytes) is not a positive multiple " +
                $"of the {AesBlockSize}-byte AES block size. The file may be truncated.");
        }

        // 56 - 4 = 52, the last four bytes of the header.
        var declaredUncompressedSize = BinaryPrimitives.ReadUInt32LittleEndian(
            encryptedBytes.AsSpan(56 - DeclaredSizeLength, DeclaredSizeLength));
        // The int.MaxValue bound keeps the size within what a byte array and the int capacity cast
        // below can hold.
        if (declaredUncompressedSize > maxDecompressedSize || declaredUncompressedSize > int.MaxValue)
        {
            throw Invalid($"The declared decompressed size ({declaredUncompressedSize:N0} bytes) exceeds the " +
                $"configured limit ({maxDecompressedSize:N0} bytes).");
        }

        byte[] decryptedPayload;
        try
        {
            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            // Invalid PKCS7 padding in the last block makes decryption throw
            // CryptographicException, which is caught below.
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = KeyMaterial;
            aes.IV = encryptedBytes.AsSpan(36, IvLength).ToArray();

            using var decryptor = aes.CreateDecryptor();
            decryptedPayload = decryptor.TransformFinalBlock(encryptedBytes, HeaderLength, ciphertextLength);
        }
        catch (CryptographicException ex)
        {
            throw Invalid("AES padding validation failed. The file may be corrupt, truncated, or encrypted with an unsupported key.", ex);
        }

        try
        {
            using var compressedStream = new MemoryStream(decryptedPayload, false);
            using var zlibStream = new ZLibStream(compressedStream, CompressionMode.Decompress);
            // Initial capacity is the declared size capped at 1 MiB, so a large header value does
            // not force a large allocation up front; the stream grows as needed.
            using var decompressedStream = new MemoryStream(
                (int)Math.Min(declaredUncompressedSize, 1_048_576u));
            var buffer = new byte[DefaultBufferSize];
            while (true)
            {
                var read = zlibStream.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }
                // Checked before writing: with 100,000 declared and 90,000 written, a read of
                // 20,000 throws. Output shorter than declared is accepted.
                if (decompressedStream.Length + read > declaredUncompressedSize)
                {
                    throw Invalid("The decompressed payload is larger than the size declared in the header.");
                }

                decompressedStream.Write(buffer, 0, read);
            }

            return decompressedStream.ToArray();
        }
        catch (InvalidDataException ex)
        {
            throw Invalid("The zlib payload is invalid or truncated. The savegame may be corrupt.", ex);
        }
        catch (IOException ex)
        {
            throw Invalid("The compressed payload could not be read. The savegame may be corrupt.", ex);
        }
    }

    /// <summary>
    /// Gives every failure the same code and message prefix, and attaches the inner exception when
    /// one is supplied.
    /// </summary>
    private static SiiSavegameFormatException Invalid(
        string reason,
        Exception? inner = null)
    {
        if (inner != null)
        {
            return new SiiSavegameFormatException(
                SiiErrorCode.SavegameDecryptionFailed,
                $"The savegame is ScsC-encrypted, but it could not be decrypted: {reason}",
                inner);
        }

        return new SiiSavegameFormatException(
            SiiErrorCode.SavegameDecryptionFailed,
            $"The savegame is ScsC-encrypted, but it could not be decrypted: {reason}");
    }
}
