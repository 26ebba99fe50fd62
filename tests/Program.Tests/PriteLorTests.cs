/*
 * Drives the PriteLor native messaging host the way a browser does, one length-prefixed JSON
 * message per run, with --test-directory pointing its data folder at a fresh temp folder. The
 * tests cover search preferences read from search-preferences.json, the download and website
 * queues, and the pause marker and settings that turn checks off. They also cover a frame that is
 * too long and registration with browsers. The host fills the queues with request files under
 * downloads/incoming and web-checks/incoming and answers status requests from result files, so the
 * tests prepare files before asking and read the files the host leaves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Program.Tests
{
    public class PriteLorTests
    {
        static readonly string Exe = Programs.Exe("PriteLor", "PriteLor");
        const string Id = "6f1c3b0e-1d2a-4b3c-9d4e-5f6a7b8c9d0e";
        readonly string data = Programs.TempDirectory();

        /// <summary>Sends one framed native message (4-byte little-endian length, UTF-8 JSON) and reads the framed reply.</summary>
        Dictionary<string, object> Ask(string json, string workingDirectory = null)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            var run = Programs.Run(Exe, new[] { "--test-directory", data },
                BitConverter.GetBytes((uint)body.Length).Concat(body).ToArray(), workingDirectory);
            Assert.Equal(0, run.ExitCode);
            // The reply's header must equal the number of bytes after it, so the output holds
            // exactly one frame and nothing more.
            Assert.Equal(run.Output.Length - 4, (int)BitConverter.ToUInt32(run.Output, 0));
            return Programs.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(run.Output, 4, run.Output.Length - 4));
        }

        static Dictionary<string, object> Status(Dictionary<string, object> reply)
        {
            Assert.Equal(true, reply["ok"]);
            // Status replies carry one entry per asked id, and these tests always ask for one.
            return (Dictionary<string, object>)((IList)reply["statuses"])[0];
        }

        [Fact]
        public void SearchPreferences()
        {
            var settings = (Dictionary<string, object>)Ask("{\"action\":\"settings\"}")["settings"];
            Assert.Equal(false, settings["enabled"]);
            Assert.Equal("google", settings["provider"]);

            string file = Path.Combine(data, "search-preferences.json");
            File.WriteAllText(file, "{\"enabled\":true,\"provider\":\"bing\"}");
            settings = (Dictionary<string, object>)Ask("{\"action\":\"settings\"}")["settings"];
            Assert.Equal(true, settings["enabled"]);
            Assert.Equal("bing", settings["provider"]);
            // allowCacheFallback is absent from the file and comes back false.
            Assert.Equal(false, settings["allowCacheFallback"]);

            // "Bing" is not one of the fixed, case-sensitive provider names.
            File.WriteAllText(file, "{\"enabled\":true,\"provider\":\"Bing\"}");
            var reply = Ask("{\"action\":\"settings\"}");
            Assert.Equal(false, reply["ok"]);
            Assert.Equal("Search preferences could not be read.", reply["error"]);
            // An unknown extra field makes the whole request unsupported, even with a valid
            // action.
            Assert.Equal("Unsupported request.", Ask("{\"action\":\"settings\",\"extra\":1}")["error"]);
        }

        [Fact]
        public void FrameOutOfRangeExitsWithoutReply()
        {
            // Only the 4-byte header is sent, declaring 65537 bytes; the host stops with exit 2
            // and writes no frame at all.
            var run = Programs.Run(Exe, new[] { "--test-directory", data }, BitConverter.GetBytes(65537u));
            Assert.Equal(2, run.ExitCode);
            Assert.Empty(run.Output);
        }

        [Fact]
        public void DownloadQueue()
        {
            var capabilities = Ask("{\"action\":\"downloadCapabilities\"}");
            Assert.Equal(true, capabilities["enabled"]);
            // On Linux Mono this drive-letter path is a file of that literal name in the working folder.
            string work = Programs.TempDirectory();
            File.WriteAllText(Path.Combine(work, @"C:\Downloads\setup.exe"), "payload");
            string scan = "{\"action\":\"scanDownload\",\"id\":\"" + Id + "\",\"file\":\"C:\\\\Downloads\\\\setup.exe\"}";
            // Running in work lets the host find the file under that relative name; the queued
            // request records its size, the 7 bytes of "payload".
            var queued = Ask(scan, work);
            Assert.Equal("queued", queued["status"]);
            var request = Programs.Json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(data, "downloads", "incoming", Id + ".json")));
            Assert.Equal(7, request["fileSize"]);

            string status = "{\"action\":\"downloadStatus\",\"ids\":[\"" + Id + "\"]}";
            // The status stays queued until a result file with the same id appears in
            // downloads/results, and that file's status then becomes the answer.
            Assert.Equal("queued", Status(Ask(status))["status"]);
            File.WriteAllText(Path.Combine(data, "downloads", "results", Id + ".json"), "{\"status\":\"clean\",\"message\":\"No threats.\"}");
            Assert.Equal("clean", Status(Ask(status))["status"]);

            // An absolute Linux path is refused, even though the drive-letter one above was
            // queued.
            var refused = Ask("{\"action\":\"scanDownload\",\"id\":\"" + Id + "\",\"file\":\"/tmp/setup.exe\"}");
            Assert.Equal(false, refused["ok"]);
            Assert.Equal("Choose a regular local downloaded file.", refused["error"]);

            // The pause marker turns downloads off, both in the capabilities answer and for a new
            // scan request.
            File.WriteAllText(Path.Combine(data, "background-protection.paused"), "");
            Assert.Equal(false, Ask("{\"action\":\"downloadCapabilities\"}")["enabled"]);
            Assert.StartsWith("WWAV background protection is paused.", (string)Ask(scan, work)["error"]);
        }

        [Fact]
        public void WebsiteQueue()
        {
            var policy = Ask("{\"action\":\"webPolicy\"}");
            Assert.Equal(true, policy["enabled"]);
            Assert.Equal(true, policy["blockThreats"]);
            var queued = Ask("{\"action\":\"scanWebsite\",\"id\":\"" + Id + "\",\"url\":\"HTTPS://Example.COM:443/page\"}");
            Assert.Equal("queued", queued["status"]);
            var request = Programs.Json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(data, "web-checks", "incoming", Id + ".json")));
            Assert.Equal("https://example.com/page", request["url"]);
            Assert.Equal("queued", Status(Ask("{\"action\":\"websiteStatus\",\"ids\":[\"" + Id + "\"]}"))["status"]);

            // A query string, a localhost host and a non-web scheme are all refused as not public.
            foreach (string url in new[] { "https://example.com/?q=1", "http://localhost/", "ftp://example.com/" })
            {
                var refused = Ask("{\"action\":\"scanWebsite\",\"id\":\"" + Id + "\",\"url\":\"" + url + "\"}");
                Assert.Equal(false, refused["ok"]);
                Assert.StartsWith("Automatic checks require a public URL", (string)refused["error"]);
            }

            Directory.CreateDirectory(Path.Combine(data, "local"));
            // automaticWebScanning set to false in local/state.json turns the web policy off and
            // makes scan requests fail with their own message.
            File.WriteAllText(Path.Combine(data, "local", "state.json"), "{\"settings\":{\"automaticWebScanning\":false}}");
            Assert.Equal(false, Ask("{\"action\":\"webPolicy\"}")["enabled"]);
            Assert.Equal("Automatic public-content checks are off in WWAV.",
                Ask("{\"action\":\"scanWebsite\",\"id\":\"" + Id + "\",\"url\":\"https://example.com/\"}")["error"]);
        }

        [Fact]
        public void RegisterThenUnregister()
        {
            // Mono keeps the user registry under ~/.mono/registry and ApplicationData under ~/.config.
            string home = Programs.TempDirectory();
            // HOME points at a temp folder so that the registry keys and the manifests both land
            // there.
            var environment = new Dictionary<string, string> { { "HOME", home } };
            string keys = Path.Combine(home, ".mono", "registry", "CurrentUser", "software");
            // These are the five browser roots whose host key must appear after --register and
            // vanish after --unregister.
            string[] hosts = { "google/chrome", "microsoft/edge", "bravesoftware/brave-browser", "opera software/opera stable", "mozilla" };
            Func<string, string> key = root => Path.Combine(keys, root, "nativemessaginghosts", "com.valtario.search", "values.xml");

            Assert.Equal(0, Programs.Run(Exe, new[] { "--register" }, null, null, environment).ExitCode);
            string manifests = Path.Combine(home, ".config", "ValtaRio", "search-host");
            var chromium = Programs.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(manifests, "chromium.json")));
            // The Chromium manifest points at the executable itself; allowed_origins and
            // allowed_extensions are how Chromium and Firefox manifests name the callers they let
            // in.
            Assert.Equal(Exe, chromium["path"]);
            Assert.True(chromium.ContainsKey("allowed_origins"));
            Assert.True(Programs.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(manifests, "firefox.json"))).ContainsKey("allowed_extensions"));
            foreach (string root in hosts) Assert.True(File.Exists(key(root)), root);
            // The Mozilla key's value holds the path of firefox.json, which is how Firefox finds a
            // manifest through the registry.
            Assert.Contains(Path.Combine(manifests, "firefox.json"), File.ReadAllText(key("mozilla")));

            Assert.Equal(0, Programs.Run(Exe, new[] { "--unregister" }, null, null, environment).ExitCode);
            foreach (string root in hosts) Assert.False(File.Exists(key(root)), root);
        }
    }
}
