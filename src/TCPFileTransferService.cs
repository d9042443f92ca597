/*
 * Answers file requests from a client. Each payload after the function header is read as UTF-8
 * text and handled by function ID: function 1 copies one file to another path, and function 2
 * returns the full paths of every file below a folder. Exceptions from the file system leave this
 * method and end the connection in TCPService.Run.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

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
        /// The request's text is UTF-8 after the function header. Function 1 copies "source;dest",
        /// overwriting; function 2 replies with the list of a folder's files.
        /// </summary>
        protected override uint DispatchPacketByFunctionID(uint nFuncID, out byte[] output)
        {
            int nHeaderSz = Marshal.SizeOf(typeof(CTCPFunctionCmdSend_Header));
            // m_nContentLength includes the header, so the text length is the payload size minus
            // the header size.
            string szText = Encoding.UTF8.GetString(m_WorkBuffer, nHeaderSz, m_nContentLength - nHeaderSz);
            output = null;
            switch (nFuncID)
            {
                case 1:
                    string szSourcePath = "";
                    string szDestPath = "";
                    // Without a ';' no copy is made; the reply is a bare header in that case, just
                    // as it is after a successful copy.
                    if (SeparatePathString(szText, ref szSourcePath, ref szDestPath))
                    {
                        File.Copy(szSourcePath, szDestPath, true);
                    }
                    break;
                case 2:
                    string szAllFilePath = "";
                    GetAllFilePathInDir(szText, ref szAllFilePath);
                    output = Encoding.UTF8.GetBytes(szAllFilePath);
                    break;
            }
            // An empty listing gives a zero-length array, and other function IDs leave output
            // null; both produce a reply of length 0.
            return output == null ? 0 : (uint)output.Length;
        }
        private bool SeparatePathString(string szTwoPath, ref string szSourcePath, ref string szDestPath)
        {
            int nIndex = szTwoPath.IndexOf(';');
            if (nIndex < 0)
            {
                return false;
            }
            // Splits at the first ';', so "a;b;c" gives source "a" and destination "b;c".
            szSourcePath = szTwoPath.Substring(0, nIndex);
            szDestPath = szTwoPath.Substring(nIndex + 1);
            return true;
        }

        private void GetAllFilePathInDir(string szDirPath, ref string szAllFilePath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(szDirPath);
            if (!dirInfo.Exists)
            {
                return;
            }

            // Subfolders are walked first. For folder D with file x and subfolder S holding y, the
            // result is "D\S\y;D\x;", and each full path ends in ';'.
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
