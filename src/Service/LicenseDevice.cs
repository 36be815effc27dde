using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DrataFen.Source.Service {
    /// <summary>
    /// The IDs a license knows this PC by: SHA-256 of the hardware UUID joined with the
    /// Windows MachineGuid, of the MachineGuid alone and of the hardware UUID alone, each
    /// where its parts can be read.
    /// </summary>
    internal static class LicenseDevice {
        /// <summary>
        /// The SMBIOS table identifier <c>GetSystemFirmwareTable</c> takes, spelled as the
        /// table's own "RSMB" signature rather than as an integer.
        /// </summary>
        private const uint Rsmb = 0x52534D42;

        [DllImport("kernel32.dll")]
        private static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[] buffer, uint size);

        /// <summary>
        /// Order is best first: the joined ID only where both parts read, then MachineGuid, then
        /// UUID. A missing part drops out, so a machine with neither yields an empty list.
        /// </summary>
        private static List<string> Read() {
            string? hardware = SystemUuid();
            string? machine = MachineGuid();

            return new[]
                    { hardware is not null && machine is not null ? hardware + machine : null, machine, hardware }
                .OfType<string>()
                .Select(part => Convert.ToHexStringLower(
                    SHA256.HashData(Encoding.UTF8.GetBytes(part))))
                .ToList();
        }

        /// <summary>
        /// The Windows MachineGuid this PC wears, or null where there is none to read.
        /// </summary>
        private static string? MachineGuid() {
            try {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Cryptography");
                // The value is trimmed and lower-cased so spacing or case differences in the
                // registry do not change the hash.
                string? guid = (key?.GetValue("MachineGuid") as string)
                    ?.Trim().ToLowerInvariant();
                return guid is not null && guid.Length > 0 ? guid : null;
            } catch (Exception ex) when (ex is System.Security.SecurityException
                or IOException or UnauthorizedAccessException) {
                return null;
            }
        }

        /// <summary>
        /// The hardware UUID out of the raw SMBIOS table, or null where there is none to read.
        /// </summary>
        private static string? SystemUuid() {
            try {
                // A first call with no buffer and size zero asks only for the size the table
                // needs; zero means no table.
                uint size = GetSystemFirmwareTable(Rsmb, 0, null!, 0);
                if (size == 0) {
                    return null;
                }

                byte[] table = new byte[size];
                uint read = GetSystemFirmwareTable(Rsmb, 0, table, size);
                // The table begins with an eight-byte header, so fewer than eight bytes read holds
                // no structures, and a read larger than the buffer cannot be trusted.
                if (read == 0 || read > size || read < 8) {
                    return null;
                }

                // The header's length field at offset 4 is capped by what was actually read, so a
                // length larger than the data cannot slice past the buffer.
                int length = (int)Math.Min(BitConverter.ToUInt32(table, 4), read - 8);
                return UuidIn(table.AsSpan(8, length));
            } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) {
                return null;
            }
        }

        /// <summary>
        /// The UUID of the system-information structure (type 1) in an SMBIOS table,
        /// upper-cased, or null where the table names none. The UUID sits eight bytes into
        /// the structure; the walk stops at the end-of-table structure (type 127), and a UUID
        /// of all zeros or all ones counts as not set.
        /// </summary>
        internal static string? UuidIn(ReadOnlySpan<byte> table) {
            int at = 0;
            while (at + 4 <= table.Length) {
                byte type = table[at];
                byte length = table[at + 1];
                // A structure shorter than its four-byte header, or one running past the table,
                // ends the walk rather than reading out of bounds.
                if (length < 4 || at + length > table.Length || type == 127) {
                    return null;
                }

                if (type == 1) {
                    // Type 1 must reach byte 24 to hold the full 16-byte UUID that starts at
                    // offset 8.
                    if (length < 25) {
                        return null;
                    }

                    ReadOnlySpan<byte> uuid = table.Slice(at + 8, 16);
                    if (!uuid.ContainsAnyExcept((byte)0) || !uuid.ContainsAnyExcept((byte)0xFF)) {
                        return null;
                    }

                    // Guid's span constructor reads the first three fields little-endian, matching
                    // the SMBIOS layout for newer tables.
                    return new Guid(uuid).ToString("D").ToUpperInvariant();
                }

                // Each formatted area is followed by strings, ended by two zero bytes; this scans
                // to that double zero. A table cut short leaves end at the last byte, and the loop
                // condition then stops the walk.
                int end = at + length;
                while (end + 1 < table.Length && (table[end] != 0 || table[end + 1] != 0)) {
                    end++;
                }

                at = end + 2;
            }

            return null;
        }

        /// <summary>
        /// The IDs this PC registers under, best first: hardware UUID with MachineGuid, then
        /// MachineGuid alone, then hardware UUID alone. A machine with neither reads nothing.
        /// </summary>
        public static IReadOnlyList<string> Ids { get; } = Read();
    }
}
