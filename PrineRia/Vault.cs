/*
 * Runs as a one-shot command-line vault that reads a single JSON request from standard input and
 * writes a single JSON reply. It can quarantine a file, restore it, inspect an item's metadata or
 * delete an item. Quarantine locks the original, confirms its SHA-256 matches the caller's, and
 * encrypts it with AES into a GUID-named .sgq file. That file holds a length-prefixed JSON header,
 * the ciphertext and a trailing HMAC-SHA256 tag over everything before it. The 64-byte per-item
 * key is stored DPAPI-protected in the header, so only the same Windows user can open it. Restore,
 * inspect and delete locate items through the same identifier check, and restore and inspect go
 * through ReadAuthenticated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace PrineRia
{
    /// <summary>
    /// The serializer fills these public fields by name; any field absent from the request JSON
    /// stays null.
    /// </summary>
    public sealed class Request { public string operation, directory, file, sha256, signature, id, destination; }
    /// <summary>
    /// Serialized as the item header, so renaming a field breaks reading existing items; key is the
    /// DPAPI-protected 64-byte key in Base64, iv the Base64 AES IV.
    /// </summary>
    public sealed class Record { public int version; public string id, file, sha256, signature, createdAt, key, iv; public long size; }
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Extra DPAPI entropy that must be identical at Protect and Unprotect time; changing it
        /// makes every existing item's key unrecoverable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ValtaRio.Quarantine.v1");
        /// <summary>
        /// 128 MiB, i.e. 134,217,728 bytes of plaintext; items themselves may be up to 64 KiB
        /// larger to leave room for header, padding and tag.
        /// </summary>
        private const long MaxSize = 128L * 1024 * 1024;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode, EntryPoint="CreateFile")]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, EntryPoint="SetFileInformationByHandle")]
        private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, int kind, ref int data, uint size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, EntryPoint="GetFileInformationByHandle")]
        private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out HandleFileInformation info);
        /// <summary>
        /// Field order mirrors the native BY_HANDLE_FILE_INFORMATION layout that
        /// GetFileInformationByHandle fills, so it must not be reordered.
        /// </summary>
        private struct HandleFileInformation { public uint attributes; public System.Runtime.InteropServices.ComTypes.FILETIME creation, access, write; public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow; }

        private static string Hex(byte[] value)
        {
            // Yields lowercase hex without separators, e.g. {0xAB, 0x01} becomes "ab01"; callers
            // compare SHA-256 strings ordinally, so case matters.
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] Random(int count)
        {
            byte[] result = new byte[count];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(result);
            return result;
        }

        private static bool Equal(byte[] a, byte[] b)
        {
            // Length mismatch makes diff nonzero up front; the loop then ORs every byte difference
            // without returning early.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static string Regular(string value, bool mustExist)
        {
            // Rejects empty, relative and UNC paths, plus any colon after the drive prefix such as
            // "C:\a.txt:s", which would name an alternate data stream.
            if (String.IsNullOrEmpty(value) || !Path.IsPathRooted(value) || value.StartsWith("\\\\") || value.Substring(2).Contains(":"))
                throw new IOException("A regular local path is required.");
            string full = Path.GetFullPath(value);
            string scan = full;
            // A target that need not exist is checked from its parent instead; if that parent is
            // missing too, GetAttributes throws.
            if (!mustExist && !File.Exists(scan) && !Directory.Exists(scan)) scan = Path.GetDirectoryName(scan);
            // Walks from the path up to the drive root, so a link or junction at any level is
            // refused, not only at the leaf.
            while (true)
            {
                if ((File.GetAttributes(scan) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Links and junctions are not allowed.");
                string parent = Path.GetDirectoryName(scan);
                if (String.IsNullOrEmpty(parent) || parent == scan) break;
                scan = parent;
            }
            return full;
        }

        private static string Item(string directory, string id)
        {
            Guid parsed;
            // Requiring the exact "D" GUID format and reformatting it keeps the file name free of
            // separators or dots, so items stay directly inside the vault directory.
            if (!Guid.TryParseExact(id, "D", out parsed)) throw new IOException("Invalid quarantine identifier.");
            return Path.Combine(Regular(directory, true), parsed.ToString("D") + ".sgq");
        }

        private static Record ReadAuthenticated(string filename, out byte[] key, out long offset, out long length)
        {
            Regular(filename, true);
            using (FileStream input = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
            {
                // 100 bytes is the smallest accepted item; the upper bound allows the header,
                // padding and 32-byte tag on top of MaxSize.
                if (input.Length < 100L || input.Length > MaxSize + 65536) throw new IOException("Invalid quarantine size.");
                int headerLength = reader.ReadInt32();
                // Requires at least 36 bytes after the header: the 4-byte length prefix plus the
                // 32-byte tag, so ciphertext length cannot go negative.
                if (headerLength < 20 || headerLength > 32768 || headerLength > input.Length - 36L) throw new IOException("Invalid quarantine header.");
                Record record = Json.Deserialize<Record>(Encoding.UTF8.GetString(reader.ReadBytes(headerLength)));
                if (record.version != 1 || record.size < 0 || record.size > MaxSize) throw new IOException("Unsupported quarantine record.");
                // The key must be unprotected before the HMAC can be checked, so this happens
                // before authentication.
                key = ProtectedData.Unprotect(Convert.FromBase64String(record.key), Entropy, DataProtectionScope.CurrentUser);
                if (key.Length != 64) throw new IOException("Invalid quarantine key.");
                // Ciphertext starts right after the header; e.g. a 1,000-byte file with a 200-byte
                // header gives offset 204 and length 764.
                offset = input.Position;
                length = input.Length - offset - 32;
                byte[] macKey = new byte[32];
                Buffer.BlockCopy(key, 32, macKey, 0, 32);
                input.Position = 0;
                byte[] buffer = new byte[65536];
                // The tag covers everything except the final 32 bytes: prefix, header and
                // ciphertext, 968 bytes in the example above.
                long remain = input.Length - 32;
                using (HMACSHA256 hmac = new HMACSHA256(macKey))
                {
                    while (remain > 0)
                    {
                        int step = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remain));
                        if (step == 0) throw new EndOfStreamException();
                        hmac.TransformBlock(buffer, 0, step, null, 0);
                        remain -= step;
                    }
                    hmac.TransformFinalBlock(new byte[0], 0, 0);
                    // After the loop the reader sits exactly at the trailing tag, which is read
                    // and compared here.
                    if (!Equal(hmac.Hash, reader.ReadBytes(32)))
                        throw new CryptographicException("Quarantine authentication failed. The item was not restored.");
                }
                return record;
            }
        }

        private static object Quarantine(Request request)
        {
            string file = Regular(request.file, true);
            string directory = Regular(request.directory, true);
            // Trailing backslashes make both prefix tests match whole folders, so "C:\Vault2" is
            // not treated as inside "C:\Vault".
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
            if (file.StartsWith(windows, StringComparison.OrdinalIgnoreCase) || file.StartsWith(directory.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                throw new IOException("System and vault files require specialist remediation.");
            const uint GenericRead = 0x80000000, DeleteAccess = 0x00010000, OpenExisting = 3, ShareRead = 1, OpenReparsePoint = 0x00200000;
            const int FileDispositionInfo = 4;
            // Read plus DELETE access lets the same handle later delete the file; sharing read
            // only blocks other writers, and FILE_FLAG_OPEN_REPARSE_POINT opens a link itself
            // rather than its target.
            using (var source = CreateFile(file, GenericRead | DeleteAccess, ShareRead, IntPtr.Zero, OpenExisting, OpenReparsePoint, IntPtr.Zero))
            {
                if (source.IsInvalid) throw new IOException("The file is in use or cannot be locked for quarantine.");
                HandleFileInformation info;
                // 0x410 covers the directory and reparse-point attribute bits; a single link means
                // no other hard-linked name shares the data.
                if (!GetFileInformationByHandle(source, out info) || info.links != 1 || (info.attributes & 0x410) != 0)
                    throw new IOException("Quarantine requires a regular file with one link.");
                using (FileStream input = new FileStream(source, FileAccess.Read))
                {
                    if (input.Length > MaxSize) throw new IOException("The file exceeds the quarantine size limit.");
                    string computed;
                    using (SHA256 hasher = SHA256.Create()) computed = Hex(hasher.ComputeHash(input));
                    // The caller's hash must be lowercase hex to match Hex output exactly.
                    if (!String.Equals(computed, request.sha256, StringComparison.Ordinal))
                        throw new IOException("The file changed after scanning. Scan it again before quarantining.");
                    // Hashing consumed the stream, so it is rewound before encryption reads it
                    // again.
                    input.Position = 0;
                    string id = Guid.NewGuid().ToString("D");
                    string item = Item(directory, id), temp = item + ".tmp";
                    byte[] key = Random(64), encryptionKey = new byte[32], macKey = new byte[32], iv = Random(16);
                    Buffer.BlockCopy(key, 0, encryptionKey, 0, 32);
                    Buffer.BlockCopy(key, 32, macKey, 0, 32);
                    Record record = new Record { version = 1, id = id, file = file, sha256 = computed, signature = request.signature, size = input.Length, createdAt = DateTime.UtcNow.ToString("o"), key = Convert.ToBase64String(ProtectedData.Protect(key, Entropy, DataProtectionScope.CurrentUser)), iv = Convert.ToBase64String(iv) };
                    try
                    {
                        using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                        {
                            byte[] header = Encoding.UTF8.GetBytes(Json.Serialize(record));
                            byte[] length = BitConverter.GetBytes(header.Length);
                            output.Write(length, 0, length.Length); output.Write(header, 0, header.Length);
                            using (Aes aes = Aes.Create())
                            {
                                aes.Key = encryptionKey; aes.IV = iv;
                                // leaveOpen keeps the output stream usable after the CryptoStream
                                // is disposed, because the tag is still to be appended.
                                using (CryptoStream encrypted = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, true)) { input.CopyTo(encrypted); encrypted.FlushFinalBlock(); }
                            }
                            // Rewinding lets the HMAC read back the prefix, header and ciphertext
                            // just written; the tag is then appended at the end.
                            output.Flush(true); output.Position = 0;
                            byte[] tag; using (HMACSHA256 hmac = new HMACSHA256(macKey)) tag = hmac.ComputeHash(output);
                            output.Write(tag, 0, tag.Length); output.Flush(true);
                        }
                        // The item only appears under its final name once fully written and
                        // tagged, so a partial write leaves just a temp file.
                        File.Move(temp, item);
                        int deleteFile = 1;
                        // Marks the original for delete-on-close; it is removed when the handle is
                        // disposed, and only after the encrypted copy is in place.
                        bool deleted = SetFileInformationByHandle(source, FileDispositionInfo, ref deleteFile, 4);
                        return new { id, quarantined = deleted, file, sha256 = computed, signature = request.signature, warning = deleted ? "Quarantined" : "Encrypted recovery copy saved; the original could not be removed." };
                    }
                    finally { Array.Clear(key, 0, key.Length); if (File.Exists(temp)) File.Delete(temp); }
                }
            }
        }

        private static object Restore(Request request)
        {
            string item = Item(request.directory, request.id), destination = Regular(request.destination, false);
            // Restores only to a name ending in .restored, so the recovered file is not left with
            // its original executable extension.
            if (!destination.EndsWith(".restored", StringComparison.OrdinalIgnoreCase)) throw new IOException("Restore to a neutral .restored file for review.");
            if (File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Restore never overwrites an existing file.");
            byte[] key; long offset, length;
            Record record = ReadAuthenticated(item, out key, out offset, out length);
            string temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream input = new FileStream(item, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Decryption uses the key, offset and length returned from this authenticated
                    // read of the item.
                    record = ReadAuthenticated(item, out key, out offset, out length);
                    input.Position = offset;
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (Aes aes = Aes.Create())
                    {
                        byte[] encryptionKey = new byte[32]; Buffer.BlockCopy(key, 0, encryptionKey, 0, 32);
                        aes.Key = encryptionKey; aes.IV = Convert.FromBase64String(record.iv);
                        using (CryptoStream decrypted = new CryptoStream(output, aes.CreateDecryptor(), CryptoStreamMode.Write, true))
                        {
                            byte[] buffer = new byte[65536]; long remain = length;
                            while (remain > 0) { int step = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remain)); if (step == 0) throw new EndOfStreamException(); decrypted.Write(buffer, 0, step); remain -= step; }
                            // Completes the final padded block; a wrong key or damaged ciphertext
                            // surfaces here as an exception.
                            decrypted.FlushFinalBlock();
                        }
                        output.Flush(true);
                    }
                }
                using (FileStream check = File.OpenRead(temp))
                using (SHA256 hasher = SHA256.Create())
                    if (check.Length != record.size || Hex(hasher.ComputeHash(check)) != record.sha256) throw new IOException("Restored file integrity check failed.");
                // File.Move does not overwrite, so a destination created meanwhile makes the
                // restore fail instead of being replaced.
                File.Move(temp, destination);
                return new { restored = true, path = destination };
            }
            finally { Array.Clear(key, 0, key.Length); if (File.Exists(temp)) File.Delete(temp); }
        }

        private static int Main()
        {
            try
            {
                Console.InputEncoding = Encoding.UTF8;
                // UTF-8 without a byte-order mark keeps the reply line starting directly with
                // JSON.
                Console.OutputEncoding = new UTF8Encoding(false);
                // Only the first input line is read, so the whole request must be on one line.
                Request request = Json.Deserialize<Request>(Console.ReadLine());
                object result;
                if (request.operation == "quarantine") result = Quarantine(request);
                else if (request.operation == "restore") result = Restore(request);
                else if (request.operation == "inspect")
                {
                    byte[] key; long offset, length;
                    // Metadata is reported only after the item's tag verifies; the key is then
                    // cleared at once.
                    Record record = ReadAuthenticated(Item(request.directory, request.id), out key, out offset, out length);
                    Array.Clear(key, 0, key.Length);
                    result = new { record.id, record.file, record.sha256, record.signature, record.createdAt, record.size };
                }
                else if (request.operation == "delete")
                {
                    // Regular here requires the item to exist and not be a link; the item is
                    // deleted without authentication.
                    string item = Item(request.directory, request.id); Regular(item, true); File.Delete(item); result = new { deleted = true };
                }
                else throw new IOException("Unsupported vault operation.");
                // Every reply is one JSON line: ok with a result and exit code 0, or ok false with
                // the exception message and exit code 1.
                Console.WriteLine(Json.Serialize(new { ok = true, result }));
                return 0;
            }
            catch (Exception exception) { Console.WriteLine(Json.Serialize(new { ok = false, message = exception.Message })); return 1; }
        }
    }
}
