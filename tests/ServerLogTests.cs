/*
 * Checks ServLOG.txt, the log the server writes in its working directory. A run logs its start
 * lines and its connections, and the next start moves the earlier lines to ServLOG_1.txt. The log
 * rotates into numbered backups once it reaches its line limit. A line that cannot be written
 * lands in ServLOGErr.txt. RunProgram starts the real program and stops it once its log shows what
 * a test waits for.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace OCAPIServer.Tests
{
    public class ServerLogTests
    {
        /// <summary>
        /// Read while the program may still write.
        /// </summary>
        private static string[] ReadLines(string szPath)
        {
            using (FileStream stream = new FileStream(szPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Lines are split on '\n' and empty ones are dropped, so a trailing newline adds
                // no line.
                return reader.ReadToEnd().Split('\n').Where(szLine => szLine.Length > 0).ToArray();
            }
        }

        private static void RunProgram(string szDir, System.Func<string[], bool> logDone)
        {
            System.Diagnostics.Process program = StartTests.StartProgram(szDir);
            try
            {
                // The log may not exist yet right after the start, so its existence is checked
                // before each read.
                Assert.True(Wait.Until(() => File.Exists("ServLOG.txt") && logDone(ReadLines("ServLOG.txt"))));
            }
            finally
            {
                StartTests.Stop(program);
            }
        }

        [Fact]
        public void ARunLogsItsLinesAndTheNextStartKeepsThemInTheFirstBackup()
        {
            Wait.InTempDir(szDir =>
            {
                RunProgram(szDir, lines =>
                {
                    // Each poll opens and closes one Update connection, so the condition turns
                    // true once any such close has been logged.
                    using (new TestClient(5570))
                    {
                    }
                    return lines.Any(szLine => szLine.Contains("Update(5570) connection closed"));
                });
                // The second run is stopped as soon as its last line is the start line, so its log
                // holds only the opening lines.
                RunProgram(szDir, lines => lines.Length > 0 && lines.Last().EndsWith("Server start"));

                // The restart began a fresh log of heading, version and start lines, with no
                // connection lines. The first run's connection lines are now in ServLOG_1.txt.
                string[] current = ReadLines("ServLOG.txt");
                Assert.EndsWith("OCAPIServer Northwind Controls (C) 2011", current[0]);
                Assert.Contains("Version: ", current[1]);
                Assert.EndsWith("Server start", current[2]);
                Assert.DoesNotContain(current, szLine => szLine.Contains("Update(5570) connected"));
                Assert.Contains(ReadLines("ServLOG_1.txt"), szLine => szLine.Contains("Update(5570) connected"));
            });
        }

        [Fact]
        public void TheLogRotatesEachTimeItReachesMaxLogCountLines()
        {
            Wait.InTempDir(szDir =>
            {
                ServerLog.API.LogFileInit();
                int nFirstCount = 0;
                // The test does not fix where the first rotation falls, so lines are written until
                // ServLOG_1.txt appears, giving up after 1500.
                while (!File.Exists("ServLOG_1.txt"))
                {
                    ServerLog.API.LogMsg("first " + nFirstCount++);
                    Assert.True(nFirstCount <= 1500);
                }
                // Right after a rotation, the current log is empty and the backup holds every line
                // of this batch, including the one that reached the limit.
                Assert.Empty(ReadLines("ServLOG.txt"));
                Assert.Equal(nFirstCount, ReadLines("ServLOG_1.txt").Length);

                for (int i = 0; i < 1500; i++)
                {
                    ServerLog.API.LogMsg("second " + i);
                }
                // The second batch must fill exactly one log. The current log is empty again,
                // ServLOG_1.txt holds all 1500 new lines, and the first batch has moved on to
                // ServLOG_2.txt.
                Assert.Empty(ReadLines("ServLOG.txt"));
                Assert.Equal(1500, ReadLines("ServLOG_1.txt").Length);
                Assert.Equal(nFirstCount, ReadLines("ServLOG_2.txt").Length);
            });
        }

        [Fact]
        public void ALineThatCannotBeWrittenGoesToTheErrorLog()
        {
            Wait.InTempDir(szDir =>
            {
                // A directory with the log file's name makes the write fail. The line must then
                // appear once in the error log, followed by " - " and further text.
                Directory.CreateDirectory("ServLOG.txt");
                ServerLog.API.LogMsg("lost line");
                string[] errLines = ReadLines("ServLOGErr.txt");
                Assert.Single(errLines);
                Assert.Contains("lost line - ", errLines[0]);
            });
        }
    }
}
