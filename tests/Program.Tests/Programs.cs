/*
 * Locates the built programs relative to this test assembly and runs them under mono with all
 * three standard streams redirected. Start returns the running process for tests that talk to it
 * while it runs. Run feeds fixed input, waits at most a minute, and returns the exit code with
 * both outputs. TempDirectory gives each caller a folder of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Program.Tests
{
    /// <summary>Starts the built programs as their callers do: mono, the request on standard input.</summary>
    internal static class Programs
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// BaseDirectory ends with a slash, and trimming it makes GetDirectoryName return the
        /// parent folder rather than this folder.
        /// </summary>
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// Five levels up: from an output folder such as
        /// &lt;root&gt;/tests/Program.Tests/bin/Debug/net48, this gives &lt;root&gt;.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(Output, "../../../../.."));

        internal static string Exe(string part, string name)
        {
            // The programs are built in the same configuration as this test assembly.
            string configuration = Path.GetFileName(Path.GetDirectoryName(Output));
            // In that example, Exe("DaldeRen", "DaldeRen") resolves to
            // <root>/DaldeRen/bin/Debug/net48/DaldeRen.exe.
            return Path.Combine(Root, part, "bin", configuration, "net48", name + ".exe");
        }

        internal static string Stub(string name) { return Path.Combine(Root, "stubs", name); }

        internal static string TempDirectory()
        {
            // A GUID name keeps the folders of separate tests apart; nothing here deletes them.
            string directory = Path.Combine(Path.GetTempPath(), "valtario-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        internal static Process Start(string exe, IEnumerable<string> args, string workingDirectory = null,
            IDictionary<string, string> environment = null)
        {
            // Each argument is wrapped in double quotes so paths and values with spaces stay one
            // argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, WorkingDirectory = workingDirectory ?? Path.GetTempPath()
            };
            // Given variables are added to the inherited environment or replace what it holds.
            foreach (var pair in environment ?? new Dictionary<string, string>()) start.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(start);
        }

        internal sealed class Result { public int ExitCode; public byte[] Output; public string Error; public string Text { get { return Encoding.UTF8.GetString(Output); } } }

        /// <summary>Writes input (null closes input at once), waits for the exit and collects both streams.</summary>
        internal static Result Run(string exe, IEnumerable<string> args, byte[] input, string workingDirectory = null,
            IDictionary<string, string> environment = null)
        {
            using (var process = Start(exe, args, workingDirectory, environment))
            {
                var output = new MemoryStream();
                // Both outputs are read in the background before input is written, so a child that
                // fills a pipe cannot stall while this side is still writing.
                var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
                var error = process.StandardError.ReadToEndAsync();
                if (input != null) process.StandardInput.BaseStream.Write(input, 0, input.Length);
                // Closing input tells the child that the request is complete; with null input, it
                // sees end of input at once.
                process.StandardInput.Close();
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe); }
                // copy.Wait ensures all standard output is in the buffer, and the parameterless
                // WaitForExit also waits for the redirected streams to end.
                copy.Wait(); process.WaitForExit();
                return new Result { ExitCode = process.ExitCode, Output = output.ToArray(), Error = error.Result };
            }
        }

        internal static Result Run(string exe, string inputLine, params string[] args)
        {
            // The line is sent with a trailing newline; null sends nothing and closes input at
            // once.
            return Run(exe, args, inputLine == null ? null : Encoding.UTF8.GetBytes(inputLine + "\n"));
        }
    }
}
