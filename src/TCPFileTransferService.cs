using System;
using System.Net.Sockets;
using System.IO;

namespace OCAPIServer
{
    public class TCPFileTransferService : TCPService
    {
        private string m_szFilePath = "";

        public TCPFileTransferService(int nPortNum) :
            base(nPortNum)
        {
            m_ServiceName = "File(5572)";
        }
        /// <summary>
        /// Splits at the first ';'. "a;b;c" gives "a" and "b;c". Without a ';' it returns false and
        /// leaves both refs unchanged.
        /// </summary>
        private bool SeparatePathString(string szTwoPath, ref string szSourcePath, ref string szDestPath)
        {
            int nIndex = szTwoPath.IndexOf(';');
            if (nIndex < 0)
            {
                return false;
            }
            szSourcePath = szTwoPath.Substring(0, nIndex);
            szDestPath = szTwoPath.Substring(nIndex + 1);
            return true;
        }

        /// <summary>
        /// Depth first: subdirectory files come before this directory's own. Each full path is
        /// followed by ';'. A missing directory adds nothing.
        /// </summary>
        private void GetAllFilePathInDir(string szDirPath, ref string szAllFilePath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(szDirPath);
            if (!dirInfo.Exists)
            {
                return;
            }

            DirectoryInfo[] dirSubInfo = dirInfo.GetDirectories();
            foreach (DirectoryInfo subInfo in dirSubInfo)
            {
                GetAllFilePathInDir(subInfo.FullName, ref szAllFilePath);
            }

            FileInfo[] fileInfo = dirInfo.GetFiles();
            foreach (FileInfo info in fileInfo)
            {
                szAllFilePath = szAllFilePath + info.FullName + ";";
            }
        }
    }
}
