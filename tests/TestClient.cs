using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// The services listen on fixed ports, so no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OCAPIServer.Tests
{
    /// <summary>
    /// A client of the TCP framing: a 12-byte start packet (Length, CmdID, 2 bytes of padding,
    /// Reserved), then Length bytes of payload that begin with the function ID.
    /// </summary>
    class TestClient : IDisposable
    {
        private TcpClient m_Client;
        private NetworkStream m_Stream;

        /// <summary>
        /// Retries while the listener is still binding.
        /// </summary>
        public TestClient(int nPort, string szLocalIP = "127.0.0.1")
        {
            bool bConnected = Wait.Until(() =>
            {
                try
                {
                    m_Client = new TcpClient(new IPEndPoint(IPAddress.Parse(szLocalIP), 0));
                    m_Client.Connect(IPAddress.Loopback, nPort);
                    return true;
                }
                catch (SocketException)
                {
                    m_Client.Close();
                    return false;
                }
            });
            if (!bConnected)
            {
                throw new TimeoutException("connect to " + nPort);
            }
            m_Stream = m_Client.GetStream();
            m_Stream.ReadTimeout = 5000;
        }

        public void SendHeader(uint nLength, ushort nCmdID, uint nReserved)
        {
            byte[] header = new byte[12];
            BitConverter.GetBytes(nLength).CopyTo(header, 0);
            BitConverter.GetBytes(nCmdID).CopyTo(header, 4);
            BitConverter.GetBytes(nReserved).CopyTo(header, 8);
            m_Stream.Write(header, 0, header.Length);
        }

        public void Request(ushort nCmdID, uint nReserved, ushort nFuncID, byte[] data)
        {
            SendHeader((uint)(2 + data.Length), nCmdID, nReserved);
            m_Stream.Write(BitConverter.GetBytes(nFuncID), 0, 2);
            m_Stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Length, CmdID and Reserved of the reply's start packet.
        /// </summary>
        public uint[] ReadHeader()
        {
            byte[] header = Read(12);
            return new uint[] { BitConverter.ToUInt32(header, 0), BitConverter.ToUInt16(header, 4), BitConverter.ToUInt32(header, 8) };
        }

        public byte[] Read(int nSize)
        {
            byte[] buffer = new byte[nSize];
            for (int nPos = 0, nRecv; nPos < nSize; nPos += nRecv)
            {
                nRecv = m_Stream.Read(buffer, nPos, nSize - nPos);
                if (nRecv == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return buffer;
        }

        /// <summary>
        /// True when the server closes the connection within the read timeout.
        /// </summary>
        public bool IsClosed()
        {
            try
            {
                return m_Stream.Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException ex)
            {
                SocketException soex = ex.InnerException as SocketException;
                return soex == null || soex.SocketErrorCode != SocketError.TimedOut && soex.SocketErrorCode != SocketError.WouldBlock;
            }
        }

        public void Dispose()
        {
            m_Client.Close();
        }
    }

    static class Wait
    {
        public static bool Until(Func<bool> condition, int nTimeOut = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > nTimeOut)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Runs the action with a new empty folder as the working directory, where the server
        /// writes its log and reads its settings file.
        /// </summary>
        public static void InTempDir(Action<string> action)
        {
            string szOldDir = Environment.CurrentDirectory;
            string szDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(szDir);
            Environment.CurrentDirectory = szDir;
            try
            {
                action(szDir);
            }
            finally
            {
                Environment.CurrentDirectory = szOldDir;
            }
        }
    }
}
