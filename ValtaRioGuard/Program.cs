/*
 * Launches a local .exe only after a caller approves its exact content. The program reads a JSON
 * request line from stdin that names the file and the caller's process id. It locks every ancestor
 * folder and the file, checks the MZ/PE header, and writes the SHA-256 with a fresh nonce as a
 * JSON line on stdout. A second line must echo that hash and nonce with action launch. The process
 * is then created suspended in a kill-on-close job, rehashed, resumed and released, and errors
 * come back as a denied reply with exit code 70.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace ValtaRioGuard
{
    /// <summary>
    /// Carries both inbound messages: the first uses file and parentPid, and the approval uses
    /// action, nonce and sha256.
    /// </summary>
    public sealed class Request
    {
        public string file { get; set; }
        public int parentPid { get; set; }
        public string action { get; set; }
        public string nonce { get; set; }
        public string sha256 { get; set; }
    }

    internal static class Program
    {
        /// <summary>
        /// Caps JSON text at 8192 characters for parsing requests and for writing replies, although
        /// ReadLine's 4096-character cap applies first on input.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8192 };

        [StructLayout(LayoutKind.Sequential)]
        struct Basic
        {
            public long processTime, jobTime;
            public uint flags;
            public UIntPtr minWorking, maxWorking;
            public uint active;
            public UIntPtr affinity;
            public uint priority, scheduling;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct Io
        {
            public ulong readOperations, writeOperations, otherOperations, readBytes, writeBytes, otherBytes;
        }

        /// <summary>
        /// Extended job limit block passed with information class 9, so its sequential layout and
        /// field order matter. Main sets only basic.flags and leaves every other limit zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Limits
        {
            public Basic basic;
            public Io io;
            public UIntPtr processMemory, jobMemory, peakProcess, peakJob;
        }

        /// <summary>
        /// Startup data for CreateProcess, where only cb is filled and every other field stays
        /// zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Startup
        {
            public uint cb;
            public string reserved, desktop, title;
            public uint x, y, xSize, ySize, xChars, yChars, fill, flags;
            public ushort show, reserved2;
            public IntPtr reservedPtr, input, output, error;
        }

        struct ProcessInfo
        {
            public IntPtr process;
            public IntPtr thread;
            public uint pid;
            public uint tid;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint capacity, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcess(string app, StringBuilder command,
            IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd,
            ref Startup startup, out ProcessInfo info);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr CreateJobObject(IntPtr security, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(IntPtr job, int type, ref Limits limits, uint length);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint ResumeThread(IntPtr thread);

        [DllImport("kernel32.dll")]
        static extern bool TerminateProcess(IntPtr process, uint status);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Reads one line from stdin character by character, dropping carriage returns and stopping
        /// at a newline or end of input. Null comes back only when input ends before any character
        /// was kept, and a final line without a newline is still returned. The length check runs
        /// before each character is stored, so 4096 kept characters pass and any further character
        /// other than the newline throws.
        /// </summary>
        static string ReadLine()
        {
            var builder = new StringBuilder();
            int value;
            while ((value = Console.In.Read()) >= 0 && value != '\n')
            {
                if (builder.Length >= 4096)
                    throw new IOException("Request exceeds its limit.");
                if (value != '\r')
                    builder.Append((char)value);
            }
            return value < 0 && builder.Length == 0 ? null : builder.ToString();
        }

        static Request ReadRequest(int timeout)
        {
            // Reading runs on a worker task so that the wait can be bounded by the timeout.
            var work = Task.Factory.StartNew(() => ReadLine());
            if (!work.Wait(timeout))
                throw new IOException("Launch approval expired; nothing was opened.");
            // A null line means stdin closed, which the caller treats as cancellation.
            if (work.Result == null)
                throw new IOException("Launch cancelled; nothing was opened.");
            return Json.Deserialize<Request>(work.Result);
        }

        static void Send(object value)
        {
            // Each reply is one JSON object per line, flushed at once so the reader sees it
            // immediately.
            Console.WriteLine(Json.Serialize(value));
            Console.Out.Flush();
        }

        /// <summary>
        /// Holds a folder or the executable open so it cannot be swapped, then proves the opened
        /// object is the one named. Reparse points are refused up front, and the OS-reported path
        /// must equal the requested one apart from case, the \\?\ prefix and trailing backslashes.
        /// </summary>
        static SafeFileHandle Lock(string name, bool directory)
        {
            if ((File.GetAttributes(name) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Links and junctions cannot be opened through this gate.");
            // Folders are opened with no data access, read/write sharing and the backup-semantics
            // flag needed to open a directory, while the executable is opened for reading with
            // read sharing only. Neither grants delete sharing, so renaming or deleting a held
            // item fails while its handle is open.
            var handle = CreateFile(name, directory ? 0u : 0x80000000u, directory ? 3u : 1u,
                IntPtr.Zero, 3, directory ? 0x02000000u : 0x08000000u, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                handle.Dispose();
                throw new IOException("The file or an ancestor could not be locked. Close programs modifying it and try again.");
            }

            var buffer = new StringBuilder(32768);
            uint used = GetFinalPathNameByHandle(handle, buffer, (uint)buffer.Capacity, 0);
            string final = buffer.ToString();
            // Example: locking C:\ yields \\?\C:\, which becomes C:\ and compares as C: on both
            // sides after trimming.
            if (final.StartsWith(@"\\?\")) final = final.Substring(4);
            // A zero result means the query failed, and a result at or above capacity means the
            // buffer was too small.
            if (used == 0 || used >= buffer.Capacity ||
                !string.Equals(final.TrimEnd('\\'), name.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                handle.Dispose();
                throw new IOException("The selected path changed or resolves through a link.");
            }
            return handle;
        }

        static int Main()
        {
            // State shared with the finally block, which cleans up whatever was created before a
            // failure.
            var handles = new List<SafeFileHandle>();
            IntPtr job = IntPtr.Zero;
            ProcessInfo process = new ProcessInfo();
            bool launched = false;

            try
            {
                Console.InputEncoding = new UTF8Encoding(false);
                Console.OutputEncoding = new UTF8Encoding(false);
                var request = ReadRequest(10000);
                // Accepts only a rooted, non-UNC .exe path. The colon search starts at index 2 to
                // skip the drive colon, so C:\Tools\app.exe passes while C:\Tools\app.exe:extra is
                // refused.
                if (request == null || string.IsNullOrEmpty(request.file) ||
                    !Path.IsPathRooted(request.file) || request.file.StartsWith(@"\\") ||
                    request.file.IndexOf(':', 2) >= 0 ||
                    !string.Equals(Path.GetExtension(request.file), ".exe", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Choose a regular local .exe file.");

                string full = Path.GetFullPath(request.file);
                using (var parent = Process.GetProcessById(request.parentPid))
                {
                    parent.EnableRaisingEvents = true;
                    // If the caller exits, the guard ends with code 71. While the kill-on-close
                    // flag is still set, closing the job handle at exit also ends a suspended
                    // child.
                    parent.Exited += delegate { Environment.Exit(71); };
                    if (parent.HasExited)
                        throw new IOException("The calling app has exited.");

                    // For C:\Tools\bin\app.exe this collects the ancestors, and reversing gives
                    // C:\, C:\Tools, C:\Tools\bin, so locking runs from the drive root down.
                    var directories = new List<string>();
                    var cursor = Path.GetDirectoryName(full);
                    while (!string.IsNullOrEmpty(cursor))
                    {
                        directories.Add(cursor);
                        cursor = Path.GetDirectoryName(cursor.TrimEnd('\\'));
                    }
                    directories.Reverse();
                    foreach (var folder in directories) handles.Add(Lock(folder, true));
                    using (var executable = Lock(full, false))
                    using (var stream = new FileStream(executable, FileAccess.Read, 16384, false))
                    {
                        if (stream.Length < 64 || stream.Length > 128L * 1024 * 1024)
                            throw new IOException("Guarded opening supports executable files from 64 bytes to 128 MiB.");
                        var head = new byte[64];
                        if (stream.Read(head, 0, 64) != 64 || head[0] != 'M' || head[1] != 'Z')
                            throw new IOException("This is not a Windows executable image.");
                        // The 32-bit value at 0x3C locates the PE signature. It must lie past the
                        // 64-byte header and leave at least 24 bytes, the signature plus the file
                        // header.
                        int peOffset = BitConverter.ToInt32(head, 0x3c);
                        if (peOffset < 64 || peOffset > stream.Length - 24)
                            throw new IOException("Invalid executable header.");
                        stream.Position = peOffset;
                        if (stream.ReadByte() != 'P' || stream.ReadByte() != 'E' ||
                            stream.ReadByte() != 0 || stream.ReadByte() != 0)
                            throw new IOException("Invalid executable image.");

                        // Hashing restarts at offset zero of the same locked handle and yields 64
                        // lowercase hex characters that the caller must echo back.
                        stream.Position = 0;
                        string hash;
                        using (var sha = SHA256.Create())
                            hash = BitConverter.ToString(sha.ComputeHash(stream))
                                .Replace("-", "").ToLowerInvariant();
                        // A fresh nonce per run ties the approval to this lock, so an approval
                        // written for another run does not match.
                        string nonce = Guid.NewGuid().ToString("N");
                        Send(new { type = "locked", sha256 = hash, nonce = nonce, length = stream.Length });

                        // The caller has three minutes to approve, every field must match exactly,
                        // and the caller must still be running.
                        var approval = ReadRequest(180000);
                        if (approval == null || approval.action != "launch" ||
                            approval.nonce != nonce || approval.sha256 != hash || parent.HasExited)
                            throw new IOException("Launch was not approved; nothing was opened.");

                        // The job exists before the process does, and flag 0x2000 sets
                        // kill-on-job-close so that closing the job handle before release ends the
                        // child.
                        job = CreateJobObject(IntPtr.Zero, null);
                        if (job == IntPtr.Zero)
                            throw new IOException("Cannot create launch safety job.");
                        var limits = new Limits();
                        limits.basic.flags = 0x00002000;
                        if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(limits)))
                            throw new IOException("Cannot protect suspended launch.");

                        var startup = new Startup();
                        startup.cb = (uint)Marshal.SizeOf(startup);
                        // The quoted full path is the whole command line, so no arguments reach
                        // the child. CreateProcess may write into this buffer, hence a
                        // StringBuilder.
                        var command = new StringBuilder("\"" + full + "\"");
                        // Flags 0x4 and 0x400 create the process suspended with a Unicode
                        // environment. Inheritance is off, so the held lock handles are not passed
                        // to the child, and the working directory is the executable's own folder.
                        if (!CreateProcess(full, command, IntPtr.Zero, IntPtr.Zero, false,
                            0x00000004 | 0x00000400, IntPtr.Zero, Path.GetDirectoryName(full),
                            ref startup, out process))
                            throw new IOException("Windows refused to create this executable.");
                        if (!AssignProcessToJobObject(job, process.process))
                            throw new IOException("Cannot secure the suspended process.");

                        // The image is hashed again through the still-held handle after creation,
                        // and a mismatch leaves the suspended process for the finally block to
                        // terminate.
                        stream.Position = 0;
                        string rehash;
                        using (var sha = SHA256.Create())
                            rehash = BitConverter.ToString(sha.ComputeHash(stream))
                                .Replace("-", "").ToLowerInvariant();
                        if (rehash != hash)
                            throw new IOException("Executable content changed; the suspended process was blocked.");
                        // ResumeThread reports failure as uint.MaxValue, and the caller is checked
                        // once more before the child runs.
                        if (parent.HasExited || ResumeThread(process.thread) == uint.MaxValue)
                            throw new IOException("The process could not be resumed.");
                        // Clearing the flag frees the child from kill-on-close, so it keeps
                        // running after the guard closes the job and exits.
                        limits.basic.flags = 0;
                        if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(limits)))
                            throw new IOException("Cannot release the verified process.");
                        // Set before returning so that the finally block closes handles without
                        // terminating the running child.
                        launched = true;
                        Send(new { type = "launched", pid = process.pid });
                        return 0;
                    }
                }
            }
            catch (Exception problem)
            {
                Send(new { type = "denied", message = problem.Message });
                return 70;
            }
            finally
            {
                // A created but unreleased process is terminated with code 70. Then the thread,
                // process and job handles are closed and the folder locks released, while the
                // executable lock has already closed with its using block.
                if (!launched && process.process != IntPtr.Zero)
                    TerminateProcess(process.process, 70);
                if (process.thread != IntPtr.Zero) CloseHandle(process.thread);
                if (process.process != IntPtr.Zero) CloseHandle(process.process);
                if (job != IntPtr.Zero) CloseHandle(job);
                foreach (var handle in handles) handle.Dispose();
            }
        }
    }
}
