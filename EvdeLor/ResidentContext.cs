/*
 * Keeps a hidden tray process alive on a WinForms message loop. It watches the configured folders
 * and two browser queue folders, batches changed files, and launches the configured executable as
 * a hidden worker with a mode flag to check changes, run scheduled scans, handle queued downloads
 * or do maintenance. Watcher and thread-pool callbacks never act directly: they post work through
 * a hidden control onto the UI thread, which owns the timers, the single worker slot and the
 * pending-change map. Other processes coordinate through files in the data directory and three
 * named auto-reset events. Opening the interface, quitting or an update signal all end in
 * ExitThreadCore, which tears everything down and saves unchecked changes for the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace EvdeLor
{
    /// <summary>
    /// Runs without a main form, so the message loop lasts until ExitThread is called;
    /// ExitThreadCore is overridden to run the shutdown sequence once.
    /// </summary>
    internal sealed class ResidentContext : ApplicationContext
    {
        /// <summary>
        /// Never shown; it exists only so pool-thread callbacks can BeginInvoke onto the UI thread
        /// that created it.
        /// </summary>
        private readonly Control dispatcher = new Control();
        private readonly LaunchConfig config;
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem protection;
        private readonly string pauseFile;
        /// <summary>
        /// One watcher per monitored root. Its count also suppresses protection reminders and is
        /// reported in the ready record.
        /// </summary>
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Maps each changed file path to its watch root. Keys compare case-insensitively, so
        /// differently cased events for one path collapse into one entry. It is locked because
        /// watcher events arrive on pool threads, and it holds at most 256 distinct paths.
        /// </summary>
        private readonly Dictionary<string, string> pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Windows.Forms.Timer debounce = new System.Windows.Forms.Timer();
        /// <summary>
        /// The first tick comes 60 s after start. Each tick then sets the next wait: 6 h after a
        /// maintenance launch attempt, or 5 min when busy.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer reminderTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer scanTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// One-shot 2 s delay that coalesces bursts of queue-file events into one CheckDownloads
        /// call.
        /// </summary>
        private readonly System.Windows.Forms.Timer downloadTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Kept apart from watchers so queue watching is not counted as folder monitoring.
        /// </summary>
        private readonly List<FileSystemWatcher> browserWatchers = new List<FileSystemWatcher>();
        private readonly EventWaitHandle stop;
        private readonly EventWaitHandle open;
        private readonly EventWaitHandle update;
        private readonly RegisteredWaitHandle stopWait;
        private readonly RegisteredWaitHandle openWait;
        private readonly RegisteredWaitHandle updateWait;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// MinValue lets the first Flush pass the 60 s rate limit at once.
        /// </summary>
        private DateTime lastScanStarted = DateTime.MinValue;
        /// <summary>
        /// The only running worker, or null. Every launch checks it, so at most one worker runs at
        /// a time.
        /// </summary>
        private Process child;
        /// <summary>
        /// Set once by ExitThreadCore; afterwards posts, launches and event handling are skipped.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// Set only by the update signal, so the current worker outlives this process.
        /// </summary>
        private bool leaveChildRunning;
        /// <summary>
        /// Volatile because Changed reads it on watcher threads outside the lock.
        /// </summary>
        private volatile bool protectionPaused;
        /// <summary>
        /// Lets pausing leave a maintenance worker running while killing other kinds.
        /// </summary>
        private bool childIsMaintenance;
        /// <summary>
        /// True when a balloon without a threat report was clicked, which means it was the
        /// reminder; Open then passes --reminder.
        /// </summary>
        private bool reminderClicked;
        /// <summary>
        /// Report id of the last threat balloon. Open prefers it over the reminder flag.
        /// </summary>
        private string threatReport;
        /// <summary>
        /// key is the prefix of the three event names shared with other processes.
        /// </summary>
        internal ResidentContext(LaunchConfig settings, string key)
        {
            config = settings;
            // Pause state persists only as the presence of a marker file, so it survives restarts.
            pauseFile = Path.Combine(config.dataDirectory, "background-protection.paused");
            protectionPaused = File.Exists(pauseFile);
            // Reading Handle creates the window handle now on the UI thread. Without a handle,
            // BeginInvoke from a pool thread would throw, Post would swallow the error, and the
            // event would be lost.
            IntPtr handle = dispatcher.Handle;
            tray = new NotifyIcon { Icon = new Icon(config.icon), Text = "WWAV · Quiet mode", Visible = true };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open WWAV", null, delegate { Open(); });
            protection = new ToolStripMenuItem();
            protection.Click += delegate { ToggleProtection(); };
            menu.Items.Add(protection);
            UpdateProtectionMenu();
            // A disabled item that only displays the current silent setting.
            ToolStripMenuItem mode = new ToolStripMenuItem(config.silentMode
                ? (config.malwareAlertsInSilent ? "Silent except malware detections" : "Completely silent · notifications off")
                : "Notifications follow your preferences");
            mode.Enabled = false;
            menu.Items.Add(mode);
            menu.Items.Add(new ToolStripSeparator());
            // Confirms before quitting, with No as the default button (Button2).
            menu.Items.Add("Quit WWAV", null, delegate
            {
                DialogResult answer = MessageBox.Show("This turns off WWAV desktop protection until you open it again.\n\nQuitting stops:\n• Current and scheduled scans\n• Background file monitoring and automatic quarantine of new detections\n• Connected download scans and automatic webpage content checks\n• WWAV definition and application update checks\n\nSaved reports and quarantine are kept. Browser-extension ad blocking, search preferences and browser-side URL rules can continue separately. Other antivirus software is unaffected.\n\nQuit WWAV?",
                    "Quit WWAV?", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer == DialogResult.Yes) ExitThread();
            });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { Open(); };
            tray.BalloonTipClicked += delegate
            {
                // An empty threatReport means the clicked balloon came from CheckReminder.
                reminderClicked = String.IsNullOrEmpty(threatReport);
                Open();
            };
            debounce.Interval = 10000;
            // The timer stops itself first so Flush can restart it to retry later.
            debounce.Tick += delegate { debounce.Stop(); Flush(); };
            updateTimer.Interval = 60000;
            updateTimer.Tick += delegate
            {
                bool quiet;
                lock (pending) quiet = pending.Count == 0;
                // Maintenance runs only when no worker is running and no changes are waiting. The
                // 6 h interval (21,600,000 ms) is set even if LaunchWorker then declines to start.
                if (child == null && quiet)
                {
                    updateTimer.Interval = 6 * 60 * 60 * 1000;
                    LaunchWorker(true);
                }
                else updateTimer.Interval = 5 * 60 * 1000;
            };
            if (config.maintenanceEnabled) updateTimer.Start();
            scanTimer.Interval = 5 * 60 * 1000;
            scanTimer.Tick += delegate { CheckScheduledScan(); };
            downloadTimer.Interval = 2000;
            downloadTimer.Tick += delegate { downloadTimer.Stop(); CheckDownloads(); };
            // Named events let another process signal this one by name. AutoReset means each Set
            // wakes exactly one wait callback.
            stop = new EventWaitHandle(false, EventResetMode.AutoReset, key + "-stop");
            open = new EventWaitHandle(false, EventResetMode.AutoReset, key + "-open");
            update = new EventWaitHandle(false, EventResetMode.AutoReset, key + "-update");
            // A timeout of -1 with executeOnlyOnce false waits forever and fires on every signal.
            // The callback runs on a pool thread, so it only posts the action.
            stopWait = ThreadPool.RegisterWaitForSingleObject(stop, delegate { Post(delegate { ExitThread(); }); }, null, -1, false);
            openWait = ThreadPool.RegisterWaitForSingleObject(open, delegate { Post(Open); }, null, -1, false);
            // An update request exits while keeping the current worker alive.
            updateWait = ThreadPool.RegisterWaitForSingleObject(update, delegate { Post(delegate { leaveChildRunning = true; ExitThread(); }); }, null, -1, false);
            reminderTimer.Interval = 60000;
            reminderTimer.Tick += delegate { CheckReminder(); };
            // Watching starts only when no pause marker exists. The reminder check, ready record
            // and any leftover threat notice follow regardless.
            if (!protectionPaused) StartProtection();
            RefreshReminder();
            WriteReady();
            CheckThreatNotification();
        }
        /// <summary>
        /// Fills in the tick count of the last user input. The size field must be set before the
        /// call.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInput input);
        /// <summary>
        /// Two 32-bit fields: the structure size, then the input tick.
        /// </summary>
        private struct LastInput { public uint size; public uint tick; }
        private void UpdateProtectionMenu()
        {
            protection.Text = protectionPaused ? "Enable WWAV protection" : "Disable WWAV protection";
            tray.Text = protectionPaused ? "WWAV · Background protection paused" : "WWAV · Quiet mode";
        }
        /// <summary>
        /// Watches the roots, then starts scan polling only for the three known schedule names.
        /// Saved changes are replayed after the watches exist, and browser queue watching starts
        /// last.
        /// </summary>
        private void StartProtection()
        {
            foreach (string root in config.folders ?? new string[0]) AddWatch(root);
            if (config.scheduledScan == "dailyQuick" || config.scheduledScan == "weeklyQuick" || config.scheduledScan == "weeklyFull") scanTimer.Start();
            ReplayPending();
            WatchDownloads();
        }
        /// <summary>
        /// Only stops timers and disposes watchers. The pending map is left for callers to save or
        /// clear.
        /// </summary>
        private void StopProtection()
        {
            debounce.Stop(); scanTimer.Stop(); downloadTimer.Stop();
            foreach (FileSystemWatcher watcher in browserWatchers) watcher.Dispose();
            browserWatchers.Clear();
            foreach (FileSystemWatcher watcher in watchers) watcher.Dispose();
            watchers.Clear();
        }
        /// <summary>
        /// Reminders apply only outside silent mode, with "daily" reminders, and when no folder is
        /// being watched. It checks once at once, then every minute.
        /// </summary>
        private void RefreshReminder()
        {
            reminderTimer.Stop();
            if (config.silentMode || config.protectionReminders != "daily" || watchers.Count > 0) return;
            CheckReminder();
            reminderTimer.Start();
        }
        private void ToggleProtection()
        {
            bool next = !protectionPaused;
            try
            {
                // The marker is written or removed before any state changes. CreateNew throws if
                // the marker already exists, which lands in the warning and leaves the state as it
                // was.
                if (next) using (FileStream marker = File.Open(pauseFile, FileMode.CreateNew, FileAccess.Write)) {}
                else File.Delete(pauseFile);
            }
            catch
            {
                MessageBox.Show("WWAV could not save the protection setting. Try again.", "WWAV", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            protectionPaused = next;
            if (next)
            {
                StopProtection();
                // Kills the worker silently unless it is doing maintenance.
                if (!childIsMaintenance) StopChild(false);
                // Pending changes are saved to disk before clearing, so ReplayPending can restore
                // them when protection resumes.
                PreservePending();
                lock (pending) pending.Clear();
            }
            else StartProtection();
            UpdateProtectionMenu(); RefreshReminder();
            // Failure is ignored here; in the constructor it propagates.
            try { WriteReady(); } catch { }
        }
        /// <summary>
        /// Each queue folder must exist and have no reparse point on itself or any ancestor. A
        /// violation throws IOException, which reaches the single warning; watchers added earlier
        /// in the loop stay registered.
        /// </summary>
        private void WatchDownloads()
        {
            try
            {
                foreach (string part in new[] { "downloads", "web-checks" })
                {
                string incoming = Path.Combine(config.dataDirectory, part, "incoming");
                Directory.CreateDirectory(incoming);
                // Walks upward, for example data\downloads\incoming, then data\downloads, then
                // data, and on to the drive root, where GetDirectoryName returns null and the loop
                // ends.
                for (string current = incoming; !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException();
                FileSystemWatcher watcher = new FileSystemWatcher(incoming, "*.json");
                browserWatchers.Add(watcher);
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                // Checking Enabled keeps a burst of events from restarting the 2 s countdown.
                FileSystemEventHandler mark = delegate { Post(delegate { if (!protectionPaused && !downloadTimer.Enabled) downloadTimer.Start(); }); };
                watcher.Created += mark; watcher.Changed += mark;
                watcher.Renamed += delegate { Post(delegate { if (!protectionPaused && !downloadTimer.Enabled) downloadTimer.Start(); }); };
                watcher.Error += delegate { Warn("Download events were missed. Open WWAV to resume queued checks."); };
                watcher.EnableRaisingEvents = true;
                }
                // Picks up files that were queued while nothing was watching.
                CheckDownloads();
            }
            catch { Warn("Browser download checks could not start. Open WWAV to review them."); }
        }
        private void CheckDownloads()
        {
            if (leaving || protectionPaused) return;
            try
            {
                bool queued = false;
                foreach (string part in new[] { "downloads", "web-checks" })
                {
                string incoming = Path.Combine(config.dataDirectory, part, "incoming");
                foreach (string path in Directory.GetFiles(incoming))
                {
                    string ext = Path.GetExtension(path);
                    Guid token;
                    // Only names that are a GUID in "D" form with a .json or .working extension
                    // count, and they must not be reparse points; notes.json, for example, is
                    // ignored. The first match is enough.
                    if ((ext == ".json" || ext == ".working") && Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out token)
                        && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) { queued = true; break; }
                }
                }
                if (!queued) return;
                // While a worker runs, the check retries in 2 s instead of launching.
                if (child != null) { downloadTimer.Start(); return; }
                LaunchWorker(false, false, true);
            }
            catch { Warn("Queued downloads could not be read. Open WWAV to review them."); }
        }
        /// <summary>
        /// Only these extensions create pending entries. The lookup is case-insensitive, so ".PHP"
        /// counts.
        /// </summary>
        private static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".php",".php3",".php4",".php5",".php7",".phtml",".inc",".js",".mjs",".cjs",".ts",".tsx",".jsx",
            ".html",".htm",".json",".yaml",".yml",".toml",".ini",".conf",".config",".env",".py",".ps1",".psm1",".txt",".md"
        };
        private void ReplayPending()
        {
            try
            {
                string file = Path.Combine(config.dataDirectory, "resident-changes.json");
                // Silently skips a saved list over 2 MiB (2,097,152 bytes).
                if (!File.Exists(file) || new FileInfo(file).Length > 2097152) return;
                foreach (ChangedFile item in serializer.Deserialize<List<ChangedFile>>(File.ReadAllText(file)))
                {
                    if (item == null || item.file == null || item.root == null) continue;
                    // Entries whose root is no longer configured, by exact string match, are
                    // dropped.
                    if (Array.IndexOf(config.folders ?? new string[0], item.root) < 0) continue;
                    string full = Path.GetFullPath(item.file);
                    if (!full.StartsWith(Path.GetFullPath(item.root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    // Going back through Changed reapplies exclusions, filters and the 256-entry
                    // cap.
                    Changed(item.root, full);
                }
            }
            catch { Warn("Deferred file checks could not be restored. Run a manual scan."); }
        }
        private void WriteReady()
        {
            string file = Path.Combine(config.dataDirectory, "resident-ready.json");
            // startedAt is the time of this write, not the process start. Exceptions propagate to
            // the caller.
            string record = serializer.Serialize(new { pid = Process.GetCurrentProcess().Id, startedAt = DateTime.UtcNow.ToString("o"), watchers = watchers.Count, paused = protectionPaused });
            File.WriteAllText(file, record);
        }
        /// <summary>
        /// Skipped once leaving. InvalidOperationException from a disposed or handle-less control
        /// is swallowed, so late callbacks do nothing.
        /// </summary>
        private void Post(Action action) { if (!leaving) try { dispatcher.BeginInvoke(action); } catch (InvalidOperationException) {} }
        private void AddWatch(string root)
        {
            try
            {
                // Excluded, missing or reparse-point roots are skipped without a warning.
                if (Excluded(root) || !Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return;
                FileSystemWatcher watcher = new FileSystemWatcher(root);
                watcher.IncludeSubdirectories = true;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                // An 8 KB buffer; overflow raises Error, which leaves a warning.
                watcher.InternalBufferSize = 8192;
                watcher.Changed += delegate(object sender, FileSystemEventArgs args) { Changed(root, args.FullPath); };
                watcher.Created += delegate(object sender, FileSystemEventArgs args) { Changed(root, args.FullPath); };
                watcher.Renamed += delegate(object sender, RenamedEventArgs args) { Changed(root, args.FullPath); };
                watcher.Error += delegate { Warn("Windows reported missed file events. Run a manual project scan for complete coverage."); };
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            catch { Warn("A watch folder is unavailable. Re-add it in WWAV to resume monitoring."); }
        }
        /// <summary>
        /// Overwrites one file, so only the latest warning is kept. Write failures are ignored.
        /// </summary>
        private void Warn(string message)
        {
            try { File.WriteAllText(Path.Combine(config.dataDirectory, "resident-warning.txt"), message); } catch { }
        }
        /// <summary>
        /// Runs on watcher threads, and also from ReplayPending on the UI thread.
        /// </summary>
        private void Changed(string root, string file)
        {
            if (leaving || protectionPaused || Excluded(file)) return;
            if (!Extensions.Contains(Path.GetExtension(file))) return;
            // Math.Min guards against a path shorter than its root.
            string relative = file.Substring(Math.Min(root.Length, file.Length));
            // Any path segment naming a dependency, VCS or cache folder drops the event. For root
            // C:\proj, the file C:\proj\node_modules\x\a.js yields the segment node_modules.
            foreach (string part in relative.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                if (part == ".git" || part == "node_modules" || part == ".venv" || part == "venv" || part == "__pycache__") return;
            lock (pending)
            {
                // Rechecked under the lock because ToggleProtection clears the map under the same
                // lock. Without it, a change that passed the first check just before a pause could
                // land after the clear.
                if (protectionPaused) return;
                // At 256 entries, new paths are refused with a warning, but paths already queued
                // still update.
                if (pending.Count >= 256 && !pending.ContainsKey(file)) { Warn("A large burst exceeded the watch queue. Run a manual project scan."); return; }
                pending[file] = root;
            }
            // The timer starts only if idle, so the first change of a burst sets the 10 s
            // deadline.
            Post(delegate { if (!protectionPaused && !debounce.Enabled) debounce.Start(); });
        }
        private bool Excluded(string file)
        {
            // Both sides are normalized to full paths without trailing separators and compared
            // case-insensitively.
            string target = Path.GetFullPath(file).TrimEnd('\\', '/');
            foreach (Exclusion exclusion in config.exclusions ?? new Exclusion[0])
            {
                if (exclusion == null || String.IsNullOrEmpty(exclusion.path)) continue;
                string excluded = Path.GetFullPath(exclusion.path).TrimEnd('\\', '/');
                // Any kind matches exactly; only "folder" also matches descendants. Folder C:\a
                // excludes C:\a\b.js but not C:\ab.js.
                if (String.Equals(target, excluded, StringComparison.OrdinalIgnoreCase) ||
                    (exclusion.kind == "folder" && target.StartsWith(excluded + "\\", StringComparison.OrdinalIgnoreCase))) return true;
            }
            return false;
        }
        private void CheckReminder()
        {
            if (leaving || config.silentMode || config.protectionReminders != "daily" || watchers.Count > 0) return;
            try
            {
                string file = Path.Combine(config.dataDirectory, "reminder.json");
                // reminder.json stores nextAt in milliseconds since the Unix epoch.
                Reminder current = File.Exists(file) ? serializer.Deserialize<Reminder>(File.ReadAllText(file)) : new Reminder();
                double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                if (current != null && now < current.nextAt) return;
                string temporary = file + ".tmp";
                // Books the next reminder 24 h ahead (86,400,000 ms) in a temp file, then swaps it
                // in with Replace or Move.
                File.WriteAllText(temporary, serializer.Serialize(new Reminder { nextAt = now + 86400000d }));
                if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
                // Cleared so that clicking this balloon opens the reminder view, not an older
                // report.
                threatReport = null;
                tray.ShowBalloonTip(5000, "WWAV monitoring is off", "Click to turn monitoring on, remind in a week, or stop reminders.", ToolTipIcon.Warning);
            }
            catch { }
        }
        private void Flush()
        {
            if (leaving || protectionPaused) return;
            // Flush defers by restarting the 10 s debounce while a worker runs.
            if (child != null) { debounce.Start(); return; }
            TimeSpan interval = DateTime.UtcNow - lastScanStarted;
            // Limits background checks to one per minute. After a check starts at t=0, flushes at
            // t=25, 35, 45 and 55 s defer, and the one at 65 s proceeds.
            if (interval.TotalSeconds < 60) { debounce.Start(); return; }
            List<ChangedFile> items = new List<ChangedFile>();
            // Snapshots and clears under the lock, so events during the run fill a fresh map.
            lock (pending)
            {
            foreach (KeyValuePair<string, string> item in pending) items.Add(new ChangedFile { file = item.Key, root = item.Value });
            pending.Clear();
            }
            if (items.Count == 0) return;
            try
            {
                string file = Path.Combine(config.dataDirectory, "resident-changes.json");
                // The batch is written to resident-changes.json before the check worker launches.
                File.WriteAllText(file, serializer.Serialize(items));
                lastScanStarted = DateTime.UtcNow;
                LaunchWorker(false);
            }
            catch { Warn("A background check could not start. Run a manual project scan."); }
        }
        private void CheckScheduledScan()
        {
            // Runs only while on AC power and with no worker active.
            if (leaving || protectionPaused || child != null || SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online) return;
            // Pending file checks take priority over a scheduled scan.
            lock (pending) if (pending.Count > 0) return;
            LastInput idle = new LastInput();
            idle.size = (uint)Marshal.SizeOf(typeof(LastInput));
            // Requires 5 min (300,000 ms) without input. Unsigned arithmetic survives tick wrap:
            // if the last input tick is 4294967000 and TickCount has wrapped to 704, the cast
            // gives -296, and the result is 1000 ms.
            if (!GetLastInputInfo(ref idle) || unchecked((uint)(Environment.TickCount - (int)idle.tick)) < 300000) return;
            try
            {
                string file = Path.Combine(config.dataDirectory, "scan-schedule.json");
                FileInfo info = new FileInfo(file);
                // The schedule file must exist, be at most 4096 bytes and not be a reparse point.
                if (!info.Exists || info.Length > 4096 || (info.Attributes & FileAttributes.ReparsePoint) != 0) return;
                ScanScheduleRecord due = serializer.Deserialize<ScanScheduleRecord>(File.ReadAllText(file));
                double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                // The scan is due only if the saved schedule matches the configured one and nextAt
                // is positive, a number and not in the future.
                if (due == null || due.schedule != config.scheduledScan || due.nextAt <= 0 || Double.IsNaN(due.nextAt) || due.nextAt > now) return;
                LaunchWorker(false, true, false);
            }
            catch { Warn("Scheduled scanning could not read its settings. Review the schedule in Preferences."); }
        }
        /// <summary>
        /// Maintenance may launch while paused; the other modes may not.
        /// </summary>
        private void LaunchWorker(bool maintenance, bool scheduled = false, bool downloads = false)
        {
            if (leaving || child != null || (!maintenance && protectionPaused)) return;
            try
            {
                // When several flags are set, downloads wins, then scheduled, then maintenance,
                // then the plain background check.
                ProcessStartInfo start = MakeStart(downloads ? "--download-check" : scheduled ? "--scheduled-scan" : maintenance ? "--background-maintenance" : "--background-check");
                start.CreateNoWindow = true;
                start.WindowStyle = ProcessWindowStyle.Hidden;
                Process worker = new Process();
                worker.StartInfo = start;
                worker.EnableRaisingEvents = true;
                // Exited fires on a pool thread, so the handling is posted to the UI thread.
                worker.Exited += delegate { Post(delegate {
                    // Ignores exits of workers that StopChild or a newer launch already replaced.
                    if (!ReferenceEquals(child, worker)) return;
                    bool failedDownload = downloads && worker.ExitCode != 0;
                    child = null; worker.Dispose(); CheckThreatNotification();
                    if (protectionPaused) return;
                    lock (pending) if (pending.Count > 0) debounce.Start();
                    // After a failed download run the timer is not restarted, so the queue is not
                    // relaunched automatically; a warning is written instead.
                    if (!failedDownload) downloadTimer.Start(); else Warn("Download scanning stopped after an error. Open WWAV to review queued checks.");
                }); };
                // The slot is set before Start so a fast exit still passes the ReferenceEquals
                // check.
                childIsMaintenance = maintenance;
                child = worker;
                if (!worker.Start()) { child = null; worker.Dispose(); return; }
                try { worker.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            }
            catch { child = null; Warn("The background engine could not start. Run a manual scan."); }
        }
        /// <summary>
        /// The notice file is deleted once read, even when it is suppressed or invalid, so each
        /// notice is seen once.
        /// </summary>
        private void CheckThreatNotification()
        {
            string file = Path.Combine(config.dataDirectory, "resident-threat-notification.json");
            try
            {
                FileInfo info = new FileInfo(file);
                if (!info.Exists) return;
                // Notices over 16 KB or behind a reparse point are ignored.
                if (info.Length > 16384 || (info.Attributes & FileAttributes.ReparsePoint) != 0) return;
                ThreatNotice notice = serializer.Deserialize<ThreatNotice>(File.ReadAllText(file));
                File.Delete(file);
                // Silent mode suppresses the balloon unless malware alerts are allowed.
                if (config.silentMode && !config.malwareAlertsInSilent) return;
                Guid id;
                double now = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                // Requires a GUID report id, a non-empty title and body, and a createdAt no later
                // than now and no more than 15 minutes (900,000 ms) old.
                if (notice == null || !Guid.TryParse(notice.reportId, out id) || String.IsNullOrEmpty(notice.title) || String.IsNullOrEmpty(notice.body) || Double.IsNaN(notice.createdAt) || notice.createdAt > now || now - notice.createdAt > 15 * 60 * 1000) return;
                threatReport = id.ToString(); reminderClicked = false;
                // The title is cut to 50 characters and the body to 255.
                tray.ShowBalloonTip(10000, "WWAV · " + notice.title.Substring(0, Math.Min(50, notice.title.Length)), notice.body.Substring(0, Math.Min(255, notice.body.Length)), ToolTipIcon.Warning);
            }
            catch { }
        }
        private ProcessStartInfo MakeStart(string flag)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = config.executable;
            // Puts the project path first, if set, followed by the mode flag.
            start.Arguments = (String.IsNullOrEmpty(config.project) ? "" : Quote(config.project) + " ") + flag;
            start.UseShellExecute = false;
            start.EnvironmentVariables["VALTARIO_RESIDENT_DATA"] = config.dataDirectory;
            // Removes an inherited variable so that it does not reach the child.
            start.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
            return start;
        }
        /// <summary>
        /// Trailing backslashes are trimmed because a backslash before a closing quote would escape
        /// it under Windows argument parsing. "C:\proj\" becomes "\"C:\proj\"".
        /// </summary>
        private static string Quote(string value) { return "\"" + value.TrimEnd('\\') + "\""; }
        private void Open()
        {
            if (leaving) return;
            StopChild();
            // A threat report takes precedence over the reminder flag. Any running worker is
            // killed first.
            try { Process.Start(MakeStart(!String.IsNullOrEmpty(threatReport) ? "--from-tray --threat-report=" + threatReport : (reminderClicked ? "--from-tray --reminder" : "--from-tray"))); }
            catch { Warn("The interface could not be opened."); return; }
            // The resident exits only after the interface launch succeeds.
            ExitThread();
        }
        private void StopChild(bool warn = true)
        {
            if (child == null) return;
            // Waits up to 5 s after Kill. The warning is written only if the worker was still
            // running and warn is true.
            try { if (!child.HasExited) { child.Kill(); child.WaitForExit(5000); if (warn) Warn("A background check was interrupted when the tray session ended. Run a manual project scan if needed."); } }
            catch { }
            // The slot is always cleared, even when Kill fails.
            child.Dispose(); child = null;
        }
        private void PreservePending()
        {
            try
            {
                string file = Path.Combine(config.dataDirectory, "resident-changes.json");
                Dictionary<string, string> banked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Entries already saved are merged first, up to 256, then in-memory ones overwrite
                // or add.
                if (File.Exists(file) && new FileInfo(file).Length <= 2097152)
                {
                    foreach (ChangedFile item in serializer.Deserialize<List<ChangedFile>>(File.ReadAllText(file)))
                        if (item != null && item.file != null && item.root != null && banked.Count < 256) banked[item.file] = item.root;
                }
                lock (pending)
                {
                    foreach (KeyValuePair<string, string> item in pending)
                    {
                        // On overflow it stops adding and warns once.
                        if (banked.Count >= 256 && !banked.ContainsKey(item.Key)) { Warn("Deferred events exceeded the queue limit. Run a manual scan."); break; }
                        banked[item.Key] = item.Value;
                    }
                }
                // With nothing to save, an existing file is left untouched.
                if (banked.Count == 0) return;
                List<ChangedFile> items = new List<ChangedFile>();
                foreach (KeyValuePair<string, string> item in banked) items.Add(new ChangedFile { file = item.Key, root = item.Value });
                File.WriteAllText(file, serializer.Serialize(items));
            }
            catch { Warn("Queued file checks could not be saved. Run a manual scan on next start."); }
        }
        protected override void ExitThreadCore()
        {
            // Idempotent; leaving also blocks further posts during teardown.
            if (leaving) return;
            leaving = true;
            // Watchers stop first so no new events arrive while state is saved.
            StopProtection();
            updateTimer.Stop(); reminderTimer.Stop(); scanTimer.Dispose(); downloadTimer.Dispose();
            // An update signal leaves the worker running; any other exit kills it with a warning.
            if (!leaveChildRunning) StopChild();
            PreservePending();
            // Waits are unregistered before their handles are disposed.
            stopWait.Unregister(null); openWait.Unregister(null); updateWait.Unregister(null);
            stop.Dispose(); open.Dispose(); update.Dispose();
            // Hidden before disposal so no stale icon stays in the tray.
            tray.Visible = false; tray.Dispose();
            dispatcher.Dispose();
            debounce.Dispose(); updateTimer.Dispose(); reminderTimer.Dispose();
            // Removing the ready record tells other processes this resident is gone.
            try { File.Delete(Path.Combine(config.dataDirectory, "resident-ready.json")); } catch { }
            base.ExitThreadCore();
        }
    }
}
