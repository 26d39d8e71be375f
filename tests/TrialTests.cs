/*
 * Starts a second copy of the program with mono in a temporary folder and counts its HTTP answers
 * until it refuses.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Brasatix.Tests
{
    public class TrialTests
    {
        /// <summary>
        /// A fresh start of the program as README starts it, in a folder of its own with ports
        /// apart from the program in this process, and a registrar that nothing answers.
        /// </summary>
        [Fact]
        public void FreshStartAnswersNotConnectedThenRefusesTheSixteenthRequest()
        {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string folder = Path.Combine(Path.GetTempPath(), "trial-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Settings"));
            foreach (string file in Directory.GetFiles(here))
            {
                // Takes the libraries, and the program's exe with any files whose names begin with
                // it.
                if (file.EndsWith(".dll") || Path.GetFileName(file).StartsWith("BrasatixSIPUAUI.exe"))
                {
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }
            }
            string settings = File.ReadAllText(Path.Combine(here, "Settings", "Settings.xml"));
            // Moves the binding, registrar and listener to 5090, 5099 and 8091, so this copy does
            // not clash with the one in this process and its registrar port has no peer.
            File.WriteAllText(Path.Combine(folder, "Settings", "Settings.xml"), settings.Replace("5070", "5090").Replace("5060", "5099").Replace("8081", "8091"));
            Process program = Process.Start(new ProcessStartInfo("mono", "BrasatixSIPUAUI.exe") { WorkingDirectory = folder, UseShellExecute = false });
            try
            {
                string first = null;
                // WaitFor swallows the failures of requests made before the listener is up and
                // retries them every 100 ms.
                App.WaitFor(() => (first = App.Get(8091, "/autodialrequest?mobileno=1")) != null);
                Assert.Equal("Not Connected", App.Json(first)["Callstatus"]);
                // Requests 2 to 15: counting the first, fifteen are answered.
                for (int request = 2; request <= 15; request++)
                {
                    Assert.Equal("Not Connected", App.Json(App.Get(8091, "/autodialrequest?mobileno=1"))["Callstatus"]);
                }

                // The sixteenth is answered with plain text, not JSON.
                Assert.Equal("Please Register The Software, Contact Administrator", App.Get(8091, "/autodialrequest?mobileno=1"));
            }
            finally
            {
                program.Kill();
                Directory.Delete(folder, true);
            }
        }
    }
}
