/*
 * Runs the ValtaRioEngine host as a child process with a one-line JSON request on standard input.
 * It checks that the host starts the requested command and relays that command's input, output and
 * exit code. It also checks that the host reports its budgets on a final ValtaRioMetrics line on
 * standard error, refuses budgets out of range, and obeys pause and resume lines. Every request
 * runs /bin/sh -c with a test script in place of a real scan engine and names this test process as
 * the parent.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Program.Tests
{
    public class EngineTests
    {
        static readonly string Exe = Programs.Exe("ValtaRioEngine", "ValtaRioEngine");

        static string Request(string script, string extra = null, int cpuPercent = 25, int memoryMiB = 0,
            string inputBase64 = null, string controlId = null)
        {
            // sh -c hands the word after the script to it as $0, so extra reaches the script as
            // one argument, as the [two words] output shows.
            var arguments = extra == null ? new[] { "-c", script } : new[] { "-c", script, extra };
            // memoryMiB defaults to 0 here, and the host then reports a budget of 1536 MiB, as
            // RelaysTheScanAndReportsMetrics expects.
            return Programs.Json.Serialize(new { executable = "/bin/sh", arguments, cpuPercent, memoryMiB,
                parentPid = Process.GetCurrentProcess().Id, inputBase64, controlId });
        }

        [Fact]
        public void RelaysTheScanAndReportsMetrics()
        {
            string input = Convert.ToBase64String(Encoding.UTF8.GetBytes("sample\n"));
            // The decoded input reaches the script's standard input, which cat copies through;
            // exit 3 shows that the script's exit code becomes the host's.
            var run = Programs.Run(Exe, Request("echo out; echo err >&2; cat; echo [$0]; exit 3", "two words", inputBase64: input));
            Assert.Equal(3, run.ExitCode);
            Assert.Equal("out\nsample\n[two words]\n", run.Text);
            string[] errors = run.Error.Trim().Split('\n');
            Assert.Equal("err", errors[0]);
            Assert.StartsWith("ValtaRioMetrics: ", errors.Last());
            // 17 is the length of the "ValtaRioMetrics: " prefix, so only the JSON is left.
            var metrics = Programs.Json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(errors.Last().Substring(17));
            Assert.Equal(25, metrics["cpuBudgetPercent"]);
            Assert.Equal(1536, metrics["memoryBudgetMiB"]);
        }

        [Fact]
        public void AnEngineThatExitsAtOnceKeepsItsOutputAndExitCode()
        {
            var run = Programs.Run(Exe, Request("echo out; exit 3"));
            Assert.Equal(3, run.ExitCode);
            Assert.Equal("out\n", run.Text);
            Assert.StartsWith("ValtaRioMetrics: ", run.Error.Trim());
        }

        [Theory]
        [InlineData(51, 1536, "Invalid engine request.")]
        [InlineData(25, 1921, "Invalid engine memory budget.")]
        public void RefusesBudgetsOutOfRange(int cpuPercent, int memoryMiB, string message)
        {
            // A CPU share of 51 or a memory budget of 1921 MiB is refused with exit 70 and nothing
            // on standard output, so the script never gets to print "started".
            var run = Programs.Run(Exe, Request("echo started", cpuPercent: cpuPercent, memoryMiB: memoryMiB));
            Assert.Equal(70, run.ExitCode);
            Assert.Equal("", run.Text);
            Assert.Equal("ValtaRio engine host: " + message, run.Error.Trim());
        }

        [Fact]
        public void PauseStopsTheScanUntilResume()
        {
            string id = Guid.NewGuid().ToString("D");
            var output = new BlockingCollection<string>();
            var control = new BlockingCollection<string>();
            string line;
            using (var process = Programs.Start(Exe, new string[0]))
            {
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Add(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) control.Add(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Started without arguments, the host takes the request from the first input line;
                // later lines are control commands, and its replies come back on standard error
                // tagged with controlId.
                process.StandardInput.WriteLine(Request("while :; do echo tick; sleep 0.1; done", controlId: id));
                // A first tick shows that the scan is running before pause is sent.
                Assert.True(output.TryTake(out line, 10000));

                process.StandardInput.WriteLine("pause");
                Assert.True(control.TryTake(out line, 10000));
                Assert.Equal("ValtaRioControl:" + id + ":paused", line);
                // Ticks written just before the pause are given 300 ms to arrive and are then
                // drained, so the following second of silence shows the pause alone. At one tick
                // per 100 ms, a running scan would have printed about ten lines in that second.
                Thread.Sleep(300);
                while (output.TryTake(out line)) { }
                Thread.Sleep(1000);
                Assert.Empty(output);

                process.StandardInput.WriteLine("resume");
                Assert.True(control.TryTake(out line, 10000));
                Assert.Equal("ValtaRioControl:" + id + ":running", line);
                Assert.True(output.TryTake(out line, 5000));

                // End of input kills the scan, and the engine ends with its metrics.
                process.StandardInput.Close();
                Assert.True(process.WaitForExit(10000));
                Assert.True(control.TryTake(out line, 5000));
                Assert.StartsWith("ValtaRioMetrics: ", line);
            }
        }
    }
}
