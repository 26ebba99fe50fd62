/*
 * Checks the DaldeRen behaviour rules in two ways. Directly, hand-built Observation records are
 * fed to one BehaviourPolicy and the rule ids of its findings are compared. End to end, the
 * DaldeRen executable runs in --observe mode while a real process starts. The direct tests rely on
 * the policy keeping state between calls, because a parent observed earlier decides what its
 * children are flagged for, so the order of Observe calls within a test matters. xUnit builds a
 * new instance for each test, so each test starts with an empty policy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DaldeRen;
using Xunit;

namespace Program.Tests
{
    public class DaldeRenTests
    {
        static readonly string Exe = Programs.Exe("DaldeRen", "DaldeRen");
        static readonly DateTime Start = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        readonly BehaviourPolicy policy = new BehaviourPolicy();

        /// <summary>Observes a process started one tick per pid after Start, at the given second.</summary>
        string[] Observe(int pid, int parentPid, string image, string command, double second, long startedTicks = 0)
        {
            // Unless a start is given, each pid is given startedTicks of Start.Ticks + pid, so a
            // higher pid counts as started later; passing 0 also selects this default. Every image
            // is placed under /opt/bin/, so rules must match on the file name, not on the folder.
            return policy.Observe(new Observation { pid = pid, parentPid = parentPid, image = "/opt/bin/" + image, command = command,
                startedTicks = startedTicks != 0 ? startedTicks : Start.Ticks + pid, observed = Start.AddSeconds(second) })
                .Select(finding => finding.rule).ToArray();
        }

        [Fact]
        public void DownloadCradleAndRecoveryTampering()
        {
            // IEX together with iwr in one powershell command gives BEH001, while a download to a
            // file with no IEX, on the next line, gives nothing.
            Assert.Equal(new[] { "BEH001" }, Observe(10, 1, "powershell.exe", "powershell -nop -c \"IEX (iwr https://x.test/a.ps1)\"", 0));
            Assert.Empty(Observe(11, 1, "powershell.exe", "powershell -c iwr https://x.test/a.ps1 -OutFile a.ps1", 0));
            // Deleting shadow copies and turning off boot recovery both give BEH003, while merely
            // listing shadows, two lines below, gives nothing.
            Assert.Equal(new[] { "BEH003" }, Observe(12, 1, "vssadmin.exe", "vssadmin delete shadows /all /quiet", 0));
            Assert.Equal(new[] { "BEH003" }, Observe(13, 1, "bcdedit.exe", "bcdedit /set {default} recoveryenabled No", 0));
            Assert.Empty(Observe(14, 1, "vssadmin.exe", "vssadmin list shadows", 0));
        }

        [Fact]
        public void ScriptHostUnderOffice()
        {
            // Word (pid 20) is observed first, which is what lets the next two processes be
            // matched to it as their parent.
            Observe(20, 1, "WINWORD.EXE", "winword.exe report.docm", 0);
            // A script host under Word fetching a URL gives BEH002; the same host running a local
            // script, or mshta fetching a URL under pid 1 rather than Office, gives nothing.
            Assert.Equal(new[] { "BEH002" }, Observe(21, 20, "wscript.exe", "wscript //e:vbscript https://x.test/a.vbs", 1));
            Assert.Empty(Observe(22, 20, "wscript.exe", "wscript local.vbs", 2));
            Assert.Empty(Observe(23, 1, "mshta.exe", "mshta https://x.test/a.hta", 3));
        }

        [Fact]
        public void TamperingInsideTheRiskyWindowOnly()
        {
            Observe(30, 1, "powershell.exe", "powershell iex(iwr https://x.test)", 0);
            // Worked window: the cradle at second 0 sets a deadline at second 120, so its child's
            // tampering at second 90 adds BEH004 to BEH003.
            Assert.Equal(new[] { "BEH003", "BEH004" }, Observe(31, 30, "vssadmin.exe", "vssadmin delete shadows /all", 90));
            // A child inherits the deadline two minutes after the cradle but never extends it.
            Observe(32, 30, "cmd.exe", "cmd /c run.bat", 100);
            // The grandchild at second 110, reached through cmd (pid 32), is still before 120 and
            // gets BEH004; at second 130, past the deadline, only BEH003 remains.
            Assert.Equal(new[] { "BEH003", "BEH004" }, Observe(33, 32, "wbadmin.exe", "wbadmin delete catalog", 110));
            Assert.Equal(new[] { "BEH003" }, Observe(34, 32, "wbadmin.exe", "wbadmin delete catalog", 130));
        }

        [Fact]
        public void ReusedOrStaleParentIsNotTheParent()
        {
            Observe(40, 1, "powershell.exe", "powershell iex(iwr https://x.test)", 10);
            // Started before the retained pid 40 did: pid 40 was reused.
            Assert.Equal(new[] { "BEH003" }, Observe(41, 40, "vssadmin.exe", "vssadmin delete shadows", 20, Start.Ticks));
            // Observed before its parent was.
            Assert.Equal(new[] { "BEH003" }, Observe(42, 40, "vssadmin.exe", "vssadmin delete shadows", 5));
            // Pid 43 both started after pid 40 (ticks +43 against +40) and was observed after it
            // (second 20 against 10), so only it is linked to the cradle and gets BEH004.
            Assert.Equal(new[] { "BEH003", "BEH004" }, Observe(43, 40, "vssadmin.exe", "vssadmin delete shadows", 20));
        }

        [Fact]
        public void MalformedObservationsAreIgnored()
        {
            Assert.Empty(policy.Observe(null));
            Assert.Empty(Observe(0, 1, "powershell.exe", "iex iwr", 0));
            Assert.Empty(Observe(50, 1, "powershell.exe", "iex iwr", 0, -1));
            Assert.Empty(Observe(51, 1, "powershell.exe", null, 0));
            Assert.Empty(Observe(52, 1, "powershell.exe", "iex iwr " + new string('a', 32768), 0));
            // None of the refused observations (null, pid 0, a negative start, a null command, a
            // command of 32776 characters) may stay in the policy.
            Assert.Equal(0, policy.RetainedProcesses);
        }

        [Fact]
        public void ObserveReportsAProcessStartedWhileItRuns()
        {
            string directory = Programs.TempDirectory(), status = Path.Combine(directory, "behaviour-status.json");
            string powershell = Path.Combine(Programs.TempDirectory(), "powershell.exe");
            // A copy of /bin/sh named powershell.exe gives the started process the image name the
            // finding reports, while it still runs shell commands.
            File.Copy("/bin/sh", powershell);
            // The monitor watches for 6 seconds, then stops by itself and leaves its final status
            // in directory.
            using (var monitor = Programs.Start(Exe, new[] { "--observe", directory, "6" }))
            {
                // The status file appearing is taken as the sign that the monitor is watching; the
                // wait is capped at 100 polls of 100 ms.
                for (int wait = 0; !File.Exists(status) && wait < 100; wait++) Thread.Sleep(100);
                // The leading colon makes the shell ignore "iex iwr", so the command line carries
                // the cradle words without doing anything. The sleep keeps the process alive long
                // enough for the monitor to see it.
                using (var cradle = Process.Start(new ProcessStartInfo(powershell, "-c \": iex iwr; sleep 2; :\"") { UseShellExecute = false }))
                    Assert.True(cradle.WaitForExit(10000));
                Assert.True(monitor.WaitForExit(20000));
                Assert.Equal(0, monitor.ExitCode);
            }
            var report = Programs.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(status));
            Assert.Equal("stopped", report["state"]);
            Assert.True((int)report["observed"] >= 1);
            // Single requires exactly one finding: the cradle, and nothing from any other process
            // started while the monitor ran.
            var finding = (Dictionary<string, object>)((System.Collections.IList)report["findings"]).Cast<object>().Single();
            Assert.Equal("BEH001", finding["rule"]);
            Assert.Equal("powershell.exe", finding["image"]);
        }

        [Theory]
        [InlineData("0")]
        [InlineData("61")]
        public void ObserveSecondsOutOfRangeExit2(string seconds)
        {
            // 0 and 61 lie just outside the accepted range of seconds and must end the program
            // with exit code 2.
            Assert.Equal(2, Programs.Run(Exe, new[] { "--observe", Programs.TempDirectory(), seconds }, null).ExitCode);
        }
    }
}
