/*
 * Runs as a stdio host that a browser extension launches, and also registers or unregisters itself
 * for several browsers. With --register or --unregister, Main writes or deletes per-user registry
 * keys and manifest files pointing at this executable. Otherwise it reads one length-prefixed JSON
 * request from standard input and writes one length-prefixed JSON reply. The request's action
 * string sends it to DownloadBridge, WebBridge or the local search-preferences reader. The two
 * bridges scan nothing themselves: they validate input, drop job files into incoming folders under
 * the data directory, and later read result files that nothing here writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace PriteLor {
    internal static class Program {
        /// <summary>
        /// Caps JSON this serializer will read or write at 65536 characters, matching the request
        /// length limit that Main checks.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536 };
        /// <summary>
        /// Per-user data root under the roaming application-data folder; Main replaces it only for
        /// --test-directory.
        /// </summary>
        private static readonly string Data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValtaRio");
        /// <summary>
        /// Used both as the registry subkey name under each browser root and as the manifest's name
        /// field.
        /// </summary>
        private static readonly string Host = "com.valtario.search";
        /// <summary>
        /// Registration appends NativeMessagingHosts\&lt;Host&gt; to each root. Only the entry
        /// ending in Mozilla gets the firefox.json manifest format.
        /// </summary>
        private static readonly string[] RegistryRoots = {
            @"Software\Google\Chrome", @"Software\Microsoft\Edge",
            @"Software\BraveSoftware\Brave-Browser", @"Software\Opera Software\Opera Stable",
            @"Software\Mozilla"
        };
        /// <summary>
        /// Provider names allowed in the preferences file; the match is case-sensitive, so "Google"
        /// is rejected.
        /// </summary>
        private static readonly HashSet<string> Providers = new HashSet<string>
            { "google", "bing", "duckduckgo", "brave", "ecosia", "yahoo" };

        /// <summary>
        /// A missing file yields a disabled default with provider google. A file over 32 KiB, a
        /// reparse point, malformed JSON, or a missing, mistyped or unlisted field throws, and Main
        /// turns that into an error reply. allowCacheFallback is false in every returned object.
        /// </summary>
        private static object Settings(string directory) {
            string file = Path.Combine(directory, "search-preferences.json");
            if (!File.Exists(file)) return new { enabled = false, provider = "google", allowCacheFallback = false };
            FileInfo info = new FileInfo(file);
            // Refusing reparse points stops a symbolic link or junction from redirecting the read
            // to another file.
            if (info.Length > 32 * 1024 || (info.Attributes & FileAttributes.ReparsePoint) != 0) {
                throw new IOException("Search preferences are unavailable.");
            }
            var decoded = Json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(file, Encoding.UTF8));
            // The type checks run before the casts below, so {"enabled":"true"} is rejected with
            // this IOException rather than failing at the cast.
            if (decoded == null || !decoded.ContainsKey("enabled") ||
                !(decoded["enabled"] is bool) || !decoded.ContainsKey("provider") ||
                !(decoded["provider"] is string) ||
                !Providers.Contains((string)decoded["provider"])) {
                throw new IOException("Invalid search preferences.");
            }
            return new {
                enabled = (bool)decoded["enabled"],
                provider = (string)decoded["provider"],
                allowCacheFallback = false
            };
        }

        /// <summary>
        /// Installs or removes the host for every root in order. If a root's key already has a
        /// default value naming a different manifest path (compared case-insensitively), the method
        /// throws, so another host with the same name is never overwritten or deleted. Roots
        /// handled before the throw keep their changes.
        /// </summary>
        private static void Registration(bool remove) {
            // The manifest points at this assembly's own file, so moving the executable means
            // registering again.
            string hostPath = Assembly.GetExecutingAssembly().Location;
            string manifestDirectory = Path.Combine(Data, "search-host");
            // Only installs create the folder; removal deletes registry keys and leaves the
            // manifest files on disk.
            if (!remove) Directory.CreateDirectory(manifestDirectory);
            foreach (string root in RegistryRoots) {
                bool firefox = root.EndsWith("Mozilla", StringComparison.Ordinal);
                // All non-Mozilla roots share chromium.json, which is rewritten with identical
                // content on each pass.
                string manifestPath = Path.Combine(manifestDirectory, firefox ? "firefox.json" : "chromium.json");
                string key = root + @"\NativeMessagingHosts\" + Host;
                using (var existing = Registry.CurrentUser.OpenSubKey(key)) {
                    string value = existing == null ? null : existing.GetValue("") as string;
                    if (value != null && !string.Equals(value, manifestPath,
                        StringComparison.OrdinalIgnoreCase)) {
                        throw new IOException("A different search host registration already exists.");
                    }
                }
                if (remove) {
                    // Passing false means a key that is already absent is not an error.
                    Registry.CurrentUser.DeleteSubKey(key, false);
                    continue;
                }
                var manifest = new Dictionary<string, object> {
                    { "name", Host }, { "description", "WWAV search preferences and local download scan queue" },
                    { "path", hostPath }, { "type", "stdio" }
                };
                // The Mozilla manifest limits callers by extension ID; the others limit them by
                // origin.
                if (firefox) manifest.Add("allowed_extensions", new[] { "search@valtario.local" });
                else manifest.Add("allowed_origins", new[] {
                    "chrome-extension://EXTENSION_ID_PLACEHOLDER/" });
                // UTF8Encoding(false) writes no byte-order mark at the start of the file.
                File.WriteAllText(manifestPath, Json.Serialize(manifest), new UTF8Encoding(false));
                using (var created = Registry.CurrentUser.CreateSubKey(key)) {
                    // The unnamed default value holds the manifest path, which the conflict check
                    // above reads back.
                    created.SetValue("", manifestPath, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. An end of stream before
        /// count bytes throws, and Main reports that as exit code 1.
        /// </summary>
        private static byte[] Read(Stream input, int count) {
            var buffer = new byte[count];
            var offset = 0;
            while (offset < count) {
                var read = input.Read(buffer, offset, count - offset);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Handles exactly one request per process. It returns 0 after registration or after a
        /// reply is written. It returns 2, without replying, for a length prefix outside 2..65536.
        /// It returns 1 for any other exception, such as truncated input or unparsable JSON.
        /// </summary>
        private static int Main(string[] args) {
            try {
                if (args.Length == 1 && (args[0] == "--register" || args[0] == "--unregister")) {
                    Registration(args[0] == "--unregister");
                    return 0;
                }
                string directory = Data;
                // Lets a test point the host at another data folder; a relative path resolves
                // against the current directory.
                if (args.Length == 2 && args[0] == "--test-directory") directory = Path.GetFullPath(args[1]);
                var input = Console.OpenStandardInput();
                var output = Console.OpenStandardOutput();
                // BitConverter reads the prefix in the machine's byte order.
                uint length = BitConverter.ToUInt32(Read(input, 4), 0);
                // 2 is the length of the shortest JSON object, {}. The upper bound limits the
                // buffer that Read allocates.
                if (length < 2 || length > 65536) return 2;
                var request = Json.Deserialize<Dictionary<string, object>>(
                    Encoding.UTF8.GetString(Read(input, (int)length)));
                // "as string" gives null for a non-string action, and Contains(null) is false, so
                // such requests fall through to the unsupported reply.
                if (request != null && request.ContainsKey("action") && new[] {
                    "downloadCapabilities", "scanDownload", "downloadStatus"
                }.Contains(request["action"] as string)) {
                    // Each bridge catches its own exceptions and returns an ok=false object, so a
                    // failed check still gets a reply here.
                    var downloadBody = DownloadBridge.Handle(directory, request);
                    var downloadPayload = Encoding.UTF8.GetBytes(Json.Serialize(downloadBody));
                    // Replies use the same framing as requests: a four-byte length, then the UTF-8
                    // JSON bytes.
                    output.Write(BitConverter.GetBytes((uint)downloadPayload.Length), 0, 4);
                    output.Write(downloadPayload, 0, downloadPayload.Length);
                    output.Flush();
                    return 0;
                }
                if (request != null && request.ContainsKey("action") &&
                    new[] { "webPolicy", "scanWebsite", "websiteStatus" }
                        .Contains(request["action"] as string)) {
                    var websiteBody = WebBridge.Handle(directory, request);
                    var websitePayload = Encoding.UTF8.GetBytes(Json.Serialize(websiteBody));
                    output.Write(BitConverter.GetBytes((uint)websitePayload.Length), 0, 4);
                    output.Write(websitePayload, 0, websitePayload.Length);
                    output.Flush();
                    return 0;
                }
                object response;
                // The settings request must be exactly {"action":"settings"}; any extra key makes
                // it unsupported.
                if (request == null || request.Count != 1 ||
                    !request.ContainsKey("action") || !Equals(request["action"], "settings")) {
                    response = new { ok = false, error = "Unsupported request." };
                } else {
                    try {
                        response = new { ok = true, settings = Settings(directory) };
                    } catch {
                        response = new { ok = false, error = "Search preferences could not be read." };
                    }
                }
                var payload = Encoding.UTF8.GetBytes(Json.Serialize(response));
                output.Write(BitConverter.GetBytes((uint)payload.Length), 0, 4);
                output.Write(payload, 0, payload.Length);
                output.Flush();
                return 0;
            } catch {
                return 1;
            }
        }
    }

    /// <summary>
    /// Queues download-scan jobs as downloads\incoming\&lt;id&gt;.json and reports results from
    /// downloads\results\&lt;id&gt;.json. An &lt;id&gt;.working file in incoming counts as a job in
    /// progress.
    /// </summary>
    internal static class DownloadBridge {
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536 };

        /// <summary>
        /// Only the existence of this marker file matters, and it pauses both download and website
        /// checks; its content is never read.
        /// </summary>
        internal static bool ProtectionPaused(string data) {
            return File.Exists(Path.Combine(data, "background-protection.paused"));
        }

        /// <summary>
        /// Scanning is on unless the pause marker exists or settings.downloadScanning is present
        /// and not exactly true. A missing state file means enabled, and a file without a settings
        /// object throws.
        /// </summary>
        private static bool Enabled(string data) {
            if (ProtectionPaused(data)) return false;
            string state = Path.Combine(data, "local", "state.json");
            SafePath(state);
            FileInfo info = new FileInfo(state);
            if (!info.Exists) return true;
            // The state file gets its own serializer with a 32 MiB limit, because the shared one
            // stops at 65536 characters.
            if (info.Length > 32 * 1024 * 1024) throw new IOException("WWAV preferences are unavailable.");
            var decoded = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = 32 * 1024 * 1024 }
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(state));
            var settings = decoded["settings"] as Dictionary<string, object>;
            if (settings == null) throw new IOException("WWAV preferences are unavailable.");
            return !settings.ContainsKey("downloadScanning") ||
                Equals(settings["downloadScanning"], true);
        }

        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component is a
        /// reparse point. Components that don't exist yet are skipped, so it can run before a
        /// folder is created. For example, C:\a\b checks C:\a\b, C:\a, then C:\, whose parent is
        /// null, which ends the loop.
        /// </summary>
        internal static void SafePath(string file) {
            string path = Path.GetFullPath(file);
            while (true) {
                if ((File.Exists(path) || Directory.Exists(path)) &&
                    (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Links and junctions are not supported.");
                string parent = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(parent)) break;
                // A parent equal to the path would otherwise loop forever.
                if (parent == path) return;
                path = parent;
            }
        }

        /// <summary>
        /// Accepts only the 36-character hyphenated GUID form and returns it formatted in
        /// lowercase, so each ID maps to one file name whatever its input case.
        /// </summary>
        private static string Id(object value) {
            string text = value as string;
            Guid guid;
            if (text == null || text.Length != 36 || !Guid.TryParseExact(text, "D", out guid))
                throw new IOException("Invalid download check ID.");
            return guid.ToString("D");
        }

        /// <summary>
        /// The path is checked before creation, so nothing is created under a linked folder, and
        /// again afterwards to catch a link present once it exists.
        /// </summary>
        private static string QueueDirectory(string data, string child) {
            string directory = Path.Combine(data, "downloads", child);
            SafePath(directory);
            Directory.CreateDirectory(directory);
            SafePath(directory);
            return directory;
        }

        /// <summary>
        /// Keeps at most the 100 newest result files and deletes any older than seven days. Sorting
        /// newest first makes index 100 onward the overflow, so with 130 fresh files the 30 oldest
        /// go. Reparse points are never deleted.
        /// </summary>
        private static void Prune(string directory) {
            var files = new DirectoryInfo(directory).GetFiles("*.json");
            Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int i = 0; i < files.Length; i++) {
                if ((i >= 100 || files[i].LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)) &&
                    (files[i].Attributes & FileAttributes.ReparsePoint) == 0)
                    files[i].Delete();
            }
        }

        /// <summary>
        /// Dispatches on action and the exact key count, so extra keys give the unsupported reply.
        /// Any exception becomes {ok:false,error} carrying that exception's message.
        /// </summary>
        internal static object Handle(string data, Dictionary<string, object> request) {
            try {
                string action = request["action"] as string;
                if (action == "downloadCapabilities" && request.Count == 1)
                    return new { ok = true, enabled = Enabled(data), platform = "windows" };
                if (action == "scanDownload" && request.Count == 3 &&
                    request.ContainsKey("id") && request.ContainsKey("file")) {
                    // This runs before Enabled, which would also return false when paused, so the
                    // caller gets the more specific pause message.
                    if (ProtectionPaused(data)) throw new IOException(
                        "WWAV background protection is paused. Enable it from the tray.");
                    if (!Enabled(data)) throw new IOException("Browser download scanning is off in WWAV Preferences.");
                    string id = Id(request["id"]), file = request["file"] as string;
                    // Only drive-letter absolute paths such as C:\dl\a.zip pass. UNC paths,
                    // relative paths and any later colon, as in alternate data stream syntax like
                    // a.zip:s, are rejected.
                    if (string.IsNullOrEmpty(file) || file.Length > 32760 || file.Length < 3 ||
                        !char.IsLetter(file[0]) || file[1] != ':' || file[2] != '\\' || file.Substring(2).Contains(":"))
                        throw new IOException("Choose a regular local downloaded file.");
                    foreach (char character in file) {
                        if (char.IsControl(character)) throw new IOException("Invalid download path.");
                    }
                    // Normalising removes . and .. segments before SafePath walks the real parent
                    // chain.
                    file = Path.GetFullPath(file);
                    SafePath(file);
                    FileInfo info = new FileInfo(file);
                    if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0)
                        throw new IOException("The downloaded file is unavailable.");
                    string incoming = QueueDirectory(data, "incoming");
                    string results = QueueDirectory(data, "results");
                    Prune(results);
                    // Repeat requests are idempotent: an ID already pending, being worked on or
                    // finished gets the same queued reply and nothing is written.
                    string final = Path.Combine(incoming, id + ".json");
                    if (File.Exists(final) || File.Exists(Path.Combine(incoming, id + ".working")) ||
                        File.Exists(Path.Combine(results, id + ".json")))
                        return new { ok = true, id = id, status = "queued" };
                    // Every file in incoming counts toward the 100-job cap, including .working and
                    // leftover .tmp files.
                    if (Directory.GetFiles(incoming).Length >= 100)
                        throw new IOException("The download queue is full. Run a folder scan for remaining downloads.");
                    // Times use the round-trip "o" format in UTC; the size and write time are
                    // captured from the same FileInfo that was checked above.
                    var job = new {
                        schemaVersion = 1, id = id, filePath = file, fileSize = info.Length,
                        fileLastWriteTime = info.LastWriteTimeUtc.ToString("o"),
                        requestedAt = DateTime.UtcNow.ToString("o")
                    };
                    // The job is written under a .tmp name and then renamed, so the .json name
                    // only appears with complete content. CreateNew fails if the .tmp already
                    // exists.
                    string temp = Path.Combine(incoming, id + ".tmp");
                    try {
                        using (var output = new FileStream(
                            temp,
                            FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(job));
                            output.Write(bytes, 0, bytes.Length);
                        }
                        File.Move(temp, final);
                    } finally { try { File.Delete(temp); } catch { } }
                    return new { ok = true, id = id, status = "queued" };
                }
                // Takes up to 50 IDs per call. An invalid ID or an oversized or malformed result
                // fails the whole batch with one error, not a per-item status.
                if (action == "downloadStatus" && request.Count == 2 && request.ContainsKey("ids")) {
                    // A JSON array deserializes to a list type implementing IList; any other value
                    // gives null here.
                    var requested = request["ids"] as System.Collections.IList;
                    if (requested == null || requested.Count > 50) throw new IOException("Invalid download status request.");
                    var statuses = new List<object>();
                    string results = QueueDirectory(data, "results");
                    foreach (var item in requested) {
                        string id = Id(item);
                        string result = Path.Combine(results, id + ".json");
                        SafePath(result);
                        if (!File.Exists(result)) {
                            statuses.Add(new { id = id, status = "queued",
                                message = "Waiting for WWAV. Keep the app open or in its tray." });
                            continue;
                        }
                        var info = new FileInfo(result);
                        // Results are limited to 4096 bytes before they are parsed.
                        if (info.Length > 4096) throw new IOException("Invalid download result.");
                        var decoded = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
                        if (decoded == null || !decoded.ContainsKey("status") || !decoded.ContainsKey("message"))
                            throw new IOException("Invalid download result.");
                        // status and message are passed on as stored, without type checks.
                        statuses.Add(new { id = id, status = decoded["status"], message = decoded["message"] });
                    }
                    return new { ok = true, statuses = statuses };
                }
                return new { ok = false, error = "Unsupported download request." };
            } catch (Exception exception) {
                return new { ok = false, error = exception.Message };
            }
        }
    }

    /// <summary>
    /// Does for website checks under web-checks what DownloadBridge does for downloads, with a
    /// 20-job queue and 20-ID status batches, and also reports a web policy from the shared state
    /// file.
    /// </summary>
    internal static class WebBridge {
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 65536 };

        /// <summary>
        /// Returns the settings dictionary from local/state.json, or silentMode and
        /// automaticWebScanning both true when the file is absent. It ignores the pause marker, so
        /// callers check that separately.
        /// </summary>
        internal static Dictionary<string, object> Policy(string data) {
            string state = Path.Combine(data, "local", "state.json");
            DownloadBridge.SafePath(state);
            if (!File.Exists(state))
                return new Dictionary<string, object> { { "silentMode", true }, { "automaticWebScanning", true } };
            if (new FileInfo(state).Length > 32 * 1024 * 1024)
                throw new IOException("Preferences unavailable.");
            var decoded = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = 32 * 1024 * 1024 }
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(state));
            var settings = decoded["settings"] as Dictionary<string, object>;
            if (settings == null) throw new IOException("Preferences unavailable.");
            return settings;
        }

        private static string Id(object input) {
            Guid guid;
            string value = input as string;
            if (value == null || value.Length != 36 || !Guid.TryParseExact(value, "D", out guid))
                throw new IOException("Invalid website check ID.");
            return guid.ToString("D");
        }

        private static string DirectoryFor(string data, string name) {
            string directory = Path.Combine(data, "web-checks", name);
            DownloadBridge.SafePath(directory);
            Directory.CreateDirectory(directory);
            DownloadBridge.SafePath(directory);
            return directory;
        }

        internal static object Handle(string data, Dictionary<string, object> request) {
            try {
                string action = request["action"] as string;
                // enabled needs no pause marker and automaticWebScanning absent or exactly true.
                // blockThreats is false only when silentMode is exactly false; a missing or
                // non-boolean value such as "no" gives true.
                if (action == "webPolicy" && request.Count == 1) {
                    var settings = Policy(data);
                    return new { ok = true,
                        enabled = !DownloadBridge.ProtectionPaused(data) &&
                            (!settings.ContainsKey("automaticWebScanning") ||
                            Equals(settings["automaticWebScanning"], true)),
                        blockThreats = !settings.ContainsKey("silentMode") ||
                            !Equals(settings["silentMode"], false) };
                }
                if (action == "scanWebsite" && request.Count == 3 &&
                    request.ContainsKey("id") && request.ContainsKey("url")) {
                    if (DownloadBridge.ProtectionPaused(data)) throw new IOException(
                        "WWAV background protection is paused. Enable it from the tray.");
                    var settings = Policy(data);
                    if (settings.ContainsKey("automaticWebScanning") &&
                        !Equals(settings["automaticWebScanning"], true))
                        throw new IOException("Automatic public-content checks are off in WWAV.");
                    string id = Id(request["id"]), text = request["url"] as string;
                    Uri uri;
                    if (text == null || text.Length > 2048 || !Uri.TryCreate(text, UriKind.Absolute, out uri) ||
                        (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
                        uri.HostNameType != UriHostNameType.Dns || !uri.Host.Contains(".") ||
                        uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || uri.IsLoopback ||
                        uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "" ||
                        (uri.Port != 80 && uri.Port != 443))
                        throw new IOException("Automatic checks require a public URL without credentials, query data or fragments.");
                    string incoming = DirectoryFor(data, "incoming");
                    string results = DirectoryFor(data, "results");
                    string final = Path.Combine(incoming, id + ".json");
                    if (File.Exists(final) || File.Exists(Path.Combine(incoming, id + ".working")) ||
                        File.Exists(Path.Combine(results, id + ".json")))
                        return new { ok = true, id = id, status = "queued" };
                    // Every file in incoming counts toward this cap of 20, including .working and
                    // .tmp files.
                    if (Directory.GetFiles(incoming).Length >= 20) throw new IOException("Website check queue is full.");
                    // AbsoluteUri is the parsed, normalised form, for example with the host in
                    // lowercase.
                    var job = new { schemaVersion = 1, id = id, url = uri.AbsoluteUri,
                        requestedAt = DateTime.UtcNow.ToString("o") };
                    // Same temp-then-rename write as for downloads, so incoming\<id>.json only
                    // appears with complete content.
                    string temp = Path.Combine(incoming, id + ".tmp");
                    try {
                        using (var output = new FileStream(
                            temp,
                            FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(job));
                            output.Write(bytes, 0, bytes.Length);
                        }
                        File.Move(temp, final);
                    } finally { try { File.Delete(temp); } catch { } }
                    return new { ok = true, id = id, status = "queued" };
                }
                if (action == "websiteStatus" && request.Count == 2 && request.ContainsKey("ids")) {
                    var requested = request["ids"] as System.Collections.IList;
                    // Takes up to 20 IDs. Any invalid ID or oversized result fails the whole
                    // batch.
                    if (requested == null || requested.Count > 20) throw new IOException("Invalid website status request.");
                    var statuses = new List<object>();
                    string results = DirectoryFor(data, "results");
                    foreach (var item in requested) {
                        string id = Id(item);
                        string result = Path.Combine(results, id + ".json");
                        DownloadBridge.SafePath(result);
                        if (!File.Exists(result)) {
                            statuses.Add(new { id = id, status = "queued", message = "Waiting for WWAV. Keep it open or in its tray." });
                        } else {
                            // Results over 4096 bytes are refused before parsing; status and
                            // message are then passed on as stored.
                            if (new FileInfo(result).Length > 4096) throw new IOException("Invalid website result.");
                            var decoded = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
                            statuses.Add(new { id = id, status = decoded["status"], message = decoded["message"] });
                        }
                    }
                    return new { ok = true, statuses = statuses };
                }
                return new { ok = false, error = "Unsupported website request." };
            } catch (Exception exception) {
                return new { ok = false, error = exception.Message };
            }
        }
    }
}
