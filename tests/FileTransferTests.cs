/*
 * Drives the file transfer service on port 5572 with UTF-8 text requests. Function 1 copies a file
 * named as "source;target", and function 2 lists a folder's files, including those in subfolders,
 * as a list that ends in ';'. Each request carries the function ID both as CmdID and in the
 * payload, with Reserved 5. A copy, or a listing that finds nothing, gets a bare header, while a
 * copy from a missing source closes the connection.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace OCAPIServer.Tests
{
    public class FileTransferTests
    {
        /// <summary>
        /// Sends nFuncID both as CmdID and as the payload's function ID, with Reserved 5, and
        /// returns the reply's start packet. Any reply payload is left for the caller to read.
        /// </summary>
        private static uint[] Request(TestClient client, ushort nFuncID, string szText)
        {
            client.Request(nFuncID, 5, nFuncID, Encoding.UTF8.GetBytes(szText));
            return client.ReadHeader();
        }

        private static string[] List(TestClient client, string szDir)
        {
            // The reply's Length is the list's byte count. The list ends with ';', which is
            // trimmed so that Split yields no empty last entry.
            uint[] header = Request(client, 2, szDir);
            string szList = Encoding.UTF8.GetString(client.Read((int)header[0]));
            Assert.EndsWith(";", szList);
            return szList.TrimEnd(';').Split(';');
        }

        [Fact]
        public void AFileIsCopiedAndTheFolderListed()
        {
            Wait.InTempDir(szWorkDir =>
            {
                string szDir = Path.Combine(szWorkDir, "files");
                Directory.CreateDirectory(Path.Combine(szDir, "sub"));
                File.WriteAllText(Path.Combine(szDir, "a.txt"), "alpha");
                File.WriteAllText(Path.Combine(szDir, "b.txt"), "beta");
                File.WriteAllText(Path.Combine(szDir, "sub", "c.txt"), "gamma");
                ServiceTests.WithServer(() =>
                {
                    using (TestClient client = new TestClient(5572))
                    {
                        string[] files = List(client, szDir);
                        // Entries are full paths, and the subfolder's file comes first. The
                        // top-level files are compared by name after sorting, so their order among
                        // themselves does not matter here.
                        Assert.Equal(Path.Combine(szDir, "sub", "c.txt"), files[0]);
                        Assert.Equal(new[] { "a.txt", "b.txt" }, files.Skip(1).Select(Path.GetFileName).OrderBy(f => f));

                        string szCopy = Path.Combine(szDir, "d.txt");
                        // A successful copy replies with Length 0, echoing CmdID 1 and Reserved 5.
                        Assert.Equal(new uint[] { 0, 1, 5 }, Request(client, 1, Path.Combine(szDir, "a.txt") + ";" + szCopy));
                        Assert.Equal("alpha", File.ReadAllText(szCopy));
                        Assert.Contains(szCopy, List(client, szDir));
                    }
                });
            });
        }

        [Fact]
        public void RequestsThatCopyOrListNothingGetABareHeaderAndAFailedCopyClosesTheConnection()
        {
            Wait.InTempDir(szWorkDir =>
            {
                string szDir = Directory.CreateDirectory(Path.Combine(szWorkDir, "files")).FullName;
                File.WriteAllText(Path.Combine(szDir, "a.txt"), "alpha");
                ServiceTests.WithServer(() =>
                {
                    using (TestClient client = new TestClient(5572))
                    {
                        // A copy request without a ';' target, and a listing of a missing folder,
                        // both get a bare header. The folder still holds only its one file
                        // afterwards.
                        Assert.Equal(new uint[] { 0, 1, 5 }, Request(client, 1, Path.Combine(szDir, "a.txt")));
                        Assert.Equal(new uint[] { 0, 2, 5 }, Request(client, 2, Path.Combine(szDir, "missing")));
                        Assert.Single(Directory.GetFiles(szDir));

                        // A missing source with a target given makes the copy fail, and the
                        // service then closes the connection instead of replying.
                        client.Request(1, 5, 1, Encoding.UTF8.GetBytes(Path.Combine(szDir, "missing") + ";" + Path.Combine(szDir, "b.txt")));
                        Assert.True(client.IsClosed());
                    }
                });
            });
        }
    }
}
