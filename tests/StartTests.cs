/*
 * Starts the built program as a separate process in a given working folder, and stops it, for
 * tests that need the whole program. Here a run must open all four TCP service ports. A second
 * start in the same folder must exit on its own within ten seconds while the first keeps running.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace OCAPIServer.Tests
{
    /// <summary>
    /// The program as a user starts it: the mono runtime under the program's name, hidden.
    /// </summary>
    public class StartTests
    {
        internal static Process StartProgram(string szWorkDir)
        {
            string szDir = System.AppDomain.CurrentDomain.BaseDirectory;
            // Runs the launcher named OCAPIServer next to the test binaries, passing the quoted
            // path of OCAPIServer.exe and NO_UI as arguments.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(szDir, "OCAPIServer"),
                                                         "\"" + Path.Combine(szDir, "OCAPIServer.exe") + "\" NO_UI");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.WorkingDirectory = szWorkDir;
            return Process.Start(info);
        }

        /// <summary>
        /// Fails when the program had already ended; returns once no process of its name is left.
        /// </summary>
        internal static void Stop(Process program)
        {
            Assert.False(program.HasExited);
            program.Kill();
            program.WaitForExit();
            // The process may still be listed right after WaitForExit, so this waits until no
            // process of that name is left and a following start does not find this one still
            // running.
            Assert.True(Wait.Until(() => Process.GetProcessesByName("OCAPIServer").Length == 0));
        }

        [Fact]
        public void StartOpensThePortsAndASecondStartReturns()
        {
            Wait.InTempDir(szDir =>
            {
                Process program = StartProgram(szDir);
                try
                {
                    // Connecting is the whole check. TestClient retries for up to five seconds
                    // while the program binds each port.
                    foreach (int nPort in new[] { 5566, 5568, 5570, 5572 })
                    {
                        using (new TestClient(nPort))
                        {
                        }
                    }
                    using (Process second = StartProgram(szDir))
                    {
                        // The second start must end by itself, and the first must still be running
                        // afterwards.
                        Assert.True(second.WaitForExit(10000));
                    }
                    Assert.False(program.HasExited);
                }
                finally
                {
                    Stop(program);
                }
            });
        }
    }
}
