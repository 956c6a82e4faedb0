/*
 * Builds the test savegames. Text returns a plain SII document with an economy unit, a player who
 * owns two of three vehicles, and their accessories. Write saves that text to disk, and ScsC wraps
 * text in the encrypted container the decryptor reads. The constants name the vehicle units the
 * tests target, plus an accessory reference that no unit defines.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ZalriNex.Tests;

/// <summary>Builds the savegames the tests read: two owned trucks and one that is not owned.</summary>
internal static class Savegames
{
    /// <summary>
    /// This is the player's assigned truck, with four accessories including a paint job.
    /// </summary>
    public const string PlayerTruck = "_nameless.1.0000.0100";
    /// <summary>
    /// This truck is owned, and its third accessory points to MissingPart.
    /// </summary>
    public const string SecondTruck = "_nameless.1.0000.0200";
    /// <summary>
    /// No trucks array lists this vehicle, so it is not owned.
    /// </summary>
    public const string UnownedTruck = "_nameless.1.0000.0300";
    /// <summary>
    /// The second truck references this id, but no unit defines it.
    /// </summary>
    public const string MissingPart = "_nameless.1.0000.dead";

    /// <summary>
    /// The raw string has LF line breaks, and passing another newline rewrites every one of them so
    /// tests can check newline detection. The blank last line makes the text end with a newline.
    /// </summary>
    public static string Text(string newline = "\n") => """
        SiiNunit
        {
        economy : _nameless.1.0000.0001 {
         player: _nameless.1.0000.0002
         game_time: 12345
        }
        player : _nameless.1.0000.0002 {
         assigned_truck: _nameless.1.0000.0100
         trucks: 2
         trucks[0]: _nameless.1.0000.0100
         trucks[1]: _nameless.1.0000.0200
        }
        vehicle : _nameless.1.0000.0100 {
         engine_wear: 0.01
         odometer: 120000
         accessories: 4
         accessories[0]: _nameless.1.0000.0101
         accessories[1]: _nameless.1.0000.0102
         accessories[2]: _nameless.1.0000.0103
         accessories[3]: _nameless.1.0000.0104
         license_plate: "<color value=FF000000>AB 123"
        }
        vehicle_accessory : _nameless.1.0000.0101 {
         data_path: "/def/vehicle/truck/volvo.fh16/chassis/4x2.sii"
         wear: 0.25
        }
        vehicle_accessory : _nameless.1.0000.0102 {
         data_path: "/def/vehicle/truck/volvo.fh16/cabin/globetrotter_xl.sii"
        }
        vehicle_accessory : _nameless.1.0000.0103 {
         data_path: "/def/vehicle/truck/volvo.fh16/engine/d13k540.sii"
        }
        vehicle_paint_job_accessory : _nameless.1.0000.0104 {
         data_path: "/def/vehicle/truck/volvo.fh16/paint_job/dlc_metallic/dlc_metallic_2.sii"
         base_color: (0.8, 0.1, 0.1)
         flake_color: (&3f800000, 1, 1)
         flip_strength: 0.5
        }
        vehicle : _nameless.1.0000.0200 {
         odometer: 5000.5
         fuel_relative: 0.5
         accessories: 3
         accessories[0]: _nameless.1.0000.0201
         accessories[1]: _nameless.1.0000.0202
         accessories[2]: _nameless.1.0000.dead
        }
        vehicle_accessory : _nameless.1.0000.0201 {
         data_path: "/def/vehicle/truck/scania.r/chassis/6x2.sii"
        }
        vehicle_paint_job_accessory : _nameless.1.0000.0202 {
         data_path: "/def/vehicle/truck/scania.r/paint_job/plain.sii"
         base_color: (1, 1, 1)
        }
        vehicle : _nameless.1.0000.0300 {
         accessories: 0
        }
        }

        """.Replace("\n", newline);

    public static string Write(string directory, string? text = null, string name = "game.sii")
    {
        // Missing folders are created, so callers can pass a nested slot path.
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        // A null text writes the default document.
        File.WriteAllText(path, text ?? Text());
        return path;
    }

    /// <summary>An ScsC container as the decryptor reads it, made with the decryptor's own key.</summary>
    public static byte[] ScsC(string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        using var compressed = new MemoryStream();
        // The zlib stream is closed at the end of its own block before the buffer is read, so all
        // compressed data is flushed. leaveOpen keeps the memory stream usable after that.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(plain);
        }

        // The decryptor type and its key field are not public, so reflection fetches them. If
        // either is renamed, these lookups fail with a null dereference.
        var decryptor = typeof(VtcFleetSync.Sii.SiiException).Assembly.GetType("VtcFleetSync.Sii.Savegame.ScsCSavegameDecryptor")!;
        using var aes = Aes.Create();
        aes.Key = (byte[])decryptor.GetField("KeyMaterial", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // A random IV is made on each call, and the decryptor reads it back from the header.
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(compressed.ToArray(), aes.IV, PaddingMode.PKCS7);
        // The 56-byte header holds the magic at the start, the IV at offset 36 and the
        // uncompressed length as a little-endian 32-bit value at 52. All other header bytes stay
        // zero.
        var header = new byte[56];
        "ScsC"u8.CopyTo(header);
        aes.IV.CopyTo(header, 36);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(52), (uint)plain.Length);
        return [.. header, .. cipher];
    }
}
