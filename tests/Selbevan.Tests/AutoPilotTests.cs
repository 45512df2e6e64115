/*
 * Runs the client in its -autopilot mode against the in-process server, signed in as admin, and
 * judges the run by its exit code, the report file it writes and the screenshots it saves, all
 * under a folder named after the run's prefs file.
 */
using UnityEngine;
using Xunit;

namespace Selbevan.Tests
{
    /// <summary>The client's own end-to-end check (-autopilot), run as the player runs it.</summary>
    [Collection("client")]
    public class AutoPilotTests
    {
        [Fact]
        public void AutoPilotPassesOnTheStandIns()
        {
            using var run = new ClientRun();
            string dir = Directory.CreateDirectory(run.Prefs + ".autopilot").FullName;
            try
            {
                string report = Path.Combine(dir, "report.txt"), shots = Path.Combine(dir, "shots");
                run.Start("-autopilot", "-user", "admin", "-pass", "admin", "-report", report, "-shots", shots);
                int code = Host.Run(150);
                // If no report was written, the last 20 log lines become the failure message.
                string text = File.Exists(report) ? File.ReadAllText(report) : "no report\n" + string.Join("\n", run.Log.TakeLast(20));
                Assert.True(code == 0 && text.StartsWith("RESULT: PASS"), text);
                // The first shot is named for the sign-in step, and more than 20 must exist.
                Assert.True(File.Exists(Path.Combine(shots, "01-auth.png")) && Directory.GetFiles(shots, "*.png").Length > 20);
            }
            finally
            {
                // The whole folder goes, report and shots alike.
                Directory.Delete(dir, true);
            }
        }
    }
}
