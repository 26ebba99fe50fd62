using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Program.Tests
{
    /// <summary>Runs the tray resident on the X display of the test run, with the desktop-app stand-in.</summary>
    public class EvdeLorTests : IDisposable
    {
        static readonly string Exe = Programs.Exe("EvdeLor", "EvdeLor");
        readonly string data = Programs.TempDirectory(), watched = Programs.TempDirectory();
        Process resident;

        static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            // Polls every 100 ms and checks once more after the deadline, so a condition that
            // turns true at the last moment still counts.
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < milliseconds; Thread.Sleep(100))
                if (condition()) return true;
            return condition();
        }

        /// <summary>Starts the resident and returns its ready record once written.</summary>
        Dictionary<string, object> Run()
        {
            string config = Path.Combine(data, "launch.json");
            File.WriteAllText(config, Programs.Json.Serialize(new { dataDirectory = data, executable = Programs.Stub("valtario-app.sh"),
                icon = Programs.Stub("valtario.ico"), folders = new[] { watched } }));
            resident = Programs.Start(Exe, new[] { "--run", config });
            Dictionary<string, object> ready = null;
            Assert.True(WaitFor(() =>
            {
                // The ready file may be missing or half written. IOException covers the first
                // case, and ArgumentException, which JavaScriptSerializer throws on incomplete
                // JSON, covers the second; either way the poll simply tries again.
                try { ready = Programs.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "resident-ready.json"))); }
                catch (IOException) { }
                catch (ArgumentException) { }
                return ready != null;
            }, 30000));
            return ready;
        }

        string[] Starts()
        {
            string log = Path.Combine(data, "app-stand-in.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public void Dispose()
        {
            if (resident == null) return;
            if (!resident.HasExited) resident.Kill();
            resident.Dispose();
        }

        [Fact]
        public void ChangedScriptStartsOneBackgroundCheck()
        {
            var ready = Run();
            Assert.Equal(1, ready["watchers"]);
            Assert.Equal(false, ready["paused"]);
            File.WriteAllText(Path.Combine(watched, "app.js"), "alert(1)");
            // image.bin is written alongside the script so the test can show that it neither
            // starts a check nor enters the change list.
            File.WriteAllText(Path.Combine(watched, "image.bin"), "binary");
            Assert.True(WaitFor(() => Starts().Length > 0, 30000));
            // The extra second gives a second start, if there were one, time to show up before the
            // log is compared.
            Thread.Sleep(1000);
            Assert.Equal(new[] { "--background-check" }, Starts());
            var changes = Programs.Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(data, "resident-changes.json")));
            Assert.Equal(new object[] { Path.Combine(watched, "app.js") }, changes.Select(change => change["file"]).ToArray());
        }

        [Fact]
        public void QueuedDownloadStartsADownloadCheck()
        {
            const string id = "6f1c3b0e-1d2a-4b3c-9d4e-5f6a7b8c9d0e";
            string incoming = Path.Combine(data, "downloads", "incoming"), result = Path.Combine(data, "downloads", "results", id + ".json");
            Directory.CreateDirectory(incoming);
            // The request is placed in incoming before the resident starts, so the resident must
            // find it there when it comes up.
            File.WriteAllText(Path.Combine(incoming, id + ".json"), "{\"schemaVersion\":1,\"id\":\"" + id + "\"}");
            Run();
            Assert.True(WaitFor(() => File.Exists(result), 20000));
            Assert.Equal(new[] { "--download-check" }, Starts());
            Assert.Equal("unscanned", Programs.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(result))["status"]);
            Assert.Empty(Directory.GetFiles(incoming));
        }

        [Fact]
        public void PausedAtStartStartsNothing()
        {
            // The marker file alone puts the resident in paused state from its first moment.
            File.WriteAllText(Path.Combine(data, "background-protection.paused"), "");
            var ready = Run();
            Assert.Equal(true, ready["paused"]);
            Assert.Equal(0, ready["watchers"]);
            File.WriteAllText(Path.Combine(watched, "app.js"), "alert(1)");
            // Past the ten-second debounce.
            Thread.Sleep(12000);
            Assert.Empty(Starts());
            Assert.False(File.Exists(Path.Combine(data, "resident-changes.json")));
        }
    }
}
