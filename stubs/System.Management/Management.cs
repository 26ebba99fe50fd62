// Stand-in for Windows' WMI (System.Management) under Mono, where System.Management is not
// implemented. It holds only the members that DaldeRen's BehaviourMonitor.cs calls and serves
// process-start traces and Win32_Process objects from /proc: the watcher polls for processes that
// appear after Start, and ManagementObject reads one process's command line, executable and start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public enum ManagementStatus { NotFound = -2147217406, AccessDenied = -2147217405 }

    public class ManagementException : Exception
    {
        public ManagementException(ManagementStatus code, string message) : base(message) { ErrorCode = code; }
        public ManagementStatus ErrorCode { get; private set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        protected readonly Dictionary<string, object> Properties;
        internal ManagementBaseObject(Dictionary<string, object> properties) { Properties = properties; }
        public object this[string propertyName] { get { return Properties[propertyName]; } }
        public void Dispose() { }
    }

    public class ObjectGetOptions { public TimeSpan Timeout { get; set; } }

    /// <summary>A Win32_Process object, addressed as Win32_Process.Handle='pid'.</summary>
    public class ManagementObject : ManagementBaseObject
    {
        readonly int pid;
        public ManagementObject(string path) : base(new Dictionary<string, object>())
        {
            Options = new ObjectGetOptions();
            // Only Win32_Process.Handle='pid' paths are accepted here, and any other path makes
            // int.Parse throw FormatException in the constructor, whereas WMI can address objects
            // of any class.
            pid = int.Parse(Regex.Match(path, @"^Win32_Process\.Handle='(\d+)'$").Groups[1].Value, CultureInfo.InvariantCulture);
        }
        public ObjectGetOptions Options { get; set; }

        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Options.Timeout is never read in this stub, unlike WMI, which applies that timeout to
        /// the Get operation.
        /// </summary>
        public void Get()
        {
            try
            {
                string proc = "/proc/" + pid.ToString(CultureInfo.InvariantCulture);
                // The command line is kept NUL-separated by Linux; Windows keeps one string.
                string command = File.ReadAllText(proc + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
                var target = new byte[4096];
                int length = readlink(proc + "/exe", target, target.Length);
                Properties["CommandLine"] = command;
                Properties["ExecutablePath"] = length > 0 ? Encoding.UTF8.GetString(target, 0, length) : null;
                using (var process = Process.GetProcessById(pid))
                    Properties["CreationDate"] = process.StartTime.ToUniversalTime().ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
            }
            catch (Exception problem)
            {
                // Every failure is reported here as NotFound, where WMI also uses other codes such
                // as AccessDenied.
                throw new ManagementException(ManagementStatus.NotFound, problem.Message);
            }
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Reads a CIM datetime, yyyymmddHHMMSS.mmmmmm and the UTC offset in minutes, as local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime utc = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            return utc.AddMinutes(-int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture)).ToLocalTime();
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; private set; }
    }

    public class StoppedEventArgs : EventArgs { }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public delegate void StoppedEventHandler(object sender, StoppedEventArgs e);

    /// <summary>Raises a Win32_ProcessStartTrace event for each process that appears after Start.</summary>
    public class ManagementEventWatcher : IDisposable
    {
        Thread poller;
        volatile bool running;

        /// <summary>
        /// The query is ignored, so this stub raises only process-start events whatever it asks
        /// for, whereas WMI runs the given query.
        /// </summary>
        public ManagementEventWatcher(string query) { }
        public event EventArrivedEventHandler EventArrived;
        public event StoppedEventHandler Stopped;

        static HashSet<int> Processes()
        {
            var pids = new HashSet<int>();
            int pid;
            foreach (string directory in Directory.GetDirectories("/proc"))
                if (int.TryParse(Path.GetFileName(directory), NumberStyles.None, CultureInfo.InvariantCulture, out pid)) pids.Add(pid);
            return pids;
        }

        public void Start()
        {
            HashSet<int> known = Processes();
            running = true;
            poller = new Thread(delegate()
            {
                while (running)
                {
                    Thread.Sleep(50);
                    HashSet<int> current = Processes();
                    foreach (int pid in current.Where(p => !known.Contains(p)).OrderBy(p => p)) Report(pid);
                    known = current;
                }
            }) { IsBackground = true, Name = "WMI process-start trace" };
            poller.Start();
        }

        void Report(int pid)
        {
            var properties = new Dictionary<string, object> { { "ProcessID", (uint)pid } };
            try
            {
                // The stat line is "pid (name) state ppid ..."; the name may hold spaces and parentheses.
                string stat = File.ReadAllText("/proc/" + pid.ToString(CultureInfo.InvariantCulture) + "/stat");
                properties["ParentProcessID"] = uint.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1], CultureInfo.InvariantCulture);
                using (var process = Process.GetProcessById(pid))
                    properties["TIME_CREATED"] = (ulong)process.StartTime.ToUniversalTime().ToFileTimeUtc();
            }
            catch (Exception)
            {
                // The process ended before it could be read.
                return;
            }
            var handler = EventArrived;
            if (handler != null) handler(this, new EventArrivedEventArgs(new ManagementBaseObject(properties)));
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            poller.Join();
            var handler = Stopped;
            if (handler != null) handler(this, new StoppedEventArgs());
        }

        public void Dispose() { Stop(); }
    }
}
