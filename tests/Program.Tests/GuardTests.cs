/*
 * Runs ValtaRioGuard with a one-line JSON request, or with no input at all, and expects each run
 * to be refused with exit code 70 and a JSON reply of type denied. A path without .exe and a
 * relative Windows path are refused as files, and empty input as a cancelled launch.
 */
using System.Collections.Generic;
using Xunit;

namespace Program.Tests
{
    public class GuardTests
    {
        static readonly string Exe = Programs.Exe("ValtaRioGuard", "ValtaRioGuard");

        [Theory]
        [InlineData("{\"file\":\"/tmp/report.txt\",\"parentPid\":1}", "Choose a regular local .exe file.")]
        [InlineData("{\"file\":\"tools\\\\setup.exe\",\"parentPid\":1}", "Choose a regular local .exe file.")]
        [InlineData(null, "Launch cancelled; nothing was opened.")]
        public void RefusesBeforeAnyWindowsCall(string request, string message)
        {
            var run = Programs.Run(Exe, request);
            Assert.Equal(70, run.ExitCode);
            var reply = Programs.Json.Deserialize<Dictionary<string, object>>(run.Text.Trim());
            Assert.Equal("denied", reply["type"]);
            Assert.Equal(message, reply["message"]);
        }
    }
}
