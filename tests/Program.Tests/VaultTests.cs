/*
 * Tests a vault program that runs as a separate executable: each test writes encrypted,
 * authenticated item files into a fresh temporary directory and then sends the program JSON
 * requests. WriteItem builds an item in the byte layout the program reads, and Ask runs the
 * executable with one request naming the operation, directory, id and destination. Ask then checks
 * the exit code and the reply's ok flag. Each test starts from its own item, so assertions can
 * cover the whole directory listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Program.Tests
{
    public class VaultTests
    {
        static readonly string Exe = Programs.Exe("PrineRia", "PrineRia");
        static readonly byte[] Content = Encoding.UTF8.GetBytes("MZ quarantined sample content");
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own empty
        /// directory.
        /// </summary>
        readonly string vault = Programs.TempDirectory();

        /// <summary>
        /// Writes an item as Quarantine does: the 4-byte header length, the JSON record, the AES-CBC
        /// body and the HMAC-SHA256 tag over everything before it. Returns its id.
        /// </summary>
        string WriteItem()
        {
            string id = Guid.NewGuid().ToString("D");
            // The 64-byte key is split in two: the first 32 bytes are the AES-256 key and the last
            // 32 are the HMAC key.
            byte[] key = new byte[64], iv = new byte[16];
            using (var random = RandomNumberGenerator.Create()) { random.GetBytes(key); random.GetBytes(iv); }
            string sha256;
            using (var hasher = SHA256.Create()) sha256 = BitConverter.ToString(hasher.ComputeHash(Content)).Replace("-", "").ToLowerInvariant();
            // The key is stored protected by DPAPI for the current user with fixed entropy bytes,
            // so only that user, supplying the same entropy, can unprotect it.
            var record = new { version = 1, id, file = "/home/user/setup.exe", sha256, signature = "unsigned", size = (long)Content.Length,
                createdAt = DateTime.UtcNow.ToString("o"), iv = Convert.ToBase64String(iv),
                key = Convert.ToBase64String(ProtectedData.Protect(key, Encoding.UTF8.GetBytes("ValtaRio.Quarantine.v1"), DataProtectionScope.CurrentUser)) };
            var item = new MemoryStream();
            byte[] header = Encoding.UTF8.GetBytes(Programs.Json.Serialize(record));
            // BitConverter writes the length in machine byte order.
            item.Write(BitConverter.GetBytes(header.Length), 0, 4);
            item.Write(header, 0, header.Length);
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(key.Take(32).ToArray(), iv))
            {
                // Aes pads with PKCS7 by default, so the 29-byte content becomes a 32-byte body.
                byte[] body = encryptor.TransformFinalBlock(Content, 0, Content.Length);
                item.Write(body, 0, body.Length);
            }
            using (var hmac = new HMACSHA256(key.Skip(32).ToArray()))
            {
                // ToArray snapshots the length prefix, header and body before the tag is appended,
                // so the tag never covers itself.
                byte[] tag = hmac.ComputeHash(item.ToArray());
                item.Write(tag, 0, tag.Length);
            }
            File.WriteAllBytes(Path.Combine(vault, id + ".sgq"), item.ToArray());
            return id;
        }

        Dictionary<string, object> Ask(string operation, string id, string destination = null, int exitCode = 0)
        {
            var run = Programs.Run(Exe, Programs.Json.Serialize(new { operation, directory = vault, id, destination }));
            Assert.Equal(exitCode, run.ExitCode);
            var reply = Programs.Json.Deserialize<Dictionary<string, object>>(run.Text.Trim());
            // A reply's ok flag must be true exactly when the exit code is zero.
            Assert.Equal(exitCode == 0, reply["ok"]);
            return reply;
        }

        [Fact]
        public void InspectReturnsTheRecord()
        {
            string id = WriteItem();
            var record = (Dictionary<string, object>)Ask("inspect", id)["result"];
            Assert.Equal(id, record["id"]);
            Assert.Equal("/home/user/setup.exe", record["file"]);
            Assert.Equal(Content.Length, record["size"]);
            // A SHA-256 digest is 32 bytes, which is 64 hex characters.
            Assert.Equal(64, ((string)record["sha256"]).Length);
        }

        [Fact]
        public void RestoreGivesBackTheOriginalOnlyToANewRestoredFile()
        {
            string id = WriteItem(), destination = Path.Combine(vault, "setup.exe.restored");
            var result = (Dictionary<string, object>)Ask("restore", id, destination)["result"];
            Assert.Equal(true, result["restored"]);
            Assert.Equal(Content, File.ReadAllBytes(destination));

            // The first restore created the destination, so repeating it must fail rather than
            // replace the file.
            Assert.Equal("Restore never overwrites an existing file.", Ask("restore", id, destination, 1)["message"]);
            // A destination without the .restored suffix is refused, and the next check confirms
            // nothing was written there.
            Assert.Equal("Restore to a neutral .restored file for review.",
                Ask("restore", id, Path.Combine(vault, "setup.exe"), 1)["message"]);
            Assert.False(File.Exists(Path.Combine(vault, "setup.exe")));
        }

        [Fact]
        public void TamperedItemFailsAuthenticationAndLeavesNothing()
        {
            string id = WriteItem(), item = Path.Combine(vault, id + ".sgq");
            byte[] bytes = File.ReadAllBytes(item);
            // The tag is the last 32 bytes, so offset length minus 40 flips one bit in the
            // encrypted body and the stored tag no longer matches.
            bytes[bytes.Length - 40] ^= 1;
            File.WriteAllBytes(item, bytes);
            string destination = Path.Combine(vault, "setup.exe.restored");
            Assert.Equal("Quarantine authentication failed. The item was not restored.", Ask("restore", id, destination, 1)["message"]);
            // After the failure only the item itself remains: no restored file or leftover partial
            // output.
            Assert.Equal(new[] { item }, Directory.GetFiles(vault));
        }

        [Fact]
        public void DeleteRemovesTheItem()
        {
            string id = WriteItem();
            Assert.Equal(true, ((Dictionary<string, object>)Ask("delete", id)["result"])["deleted"]);
            Assert.Empty(Directory.GetFiles(vault));
        }

        [Fact]
        public void RefusesBadIdsAndUnknownOperations()
        {
            // An id with a leading ../ is rejected even though the item behind it exists.
            Assert.Equal("Invalid quarantine identifier.", Ask("inspect", "../" + WriteItem(), null, 1)["message"]);
            Assert.Equal("Unsupported vault operation.", Ask("shred", WriteItem(), null, 1)["message"]);
        }
    }
}
