/*
 * Serves one client connection with a request and reply loop. The socket and remote endpoint are
 * set through properties before Run. Run then repeats these steps: optionally wait for data up to
 * TimeOut, read a 12-byte start packet and the payload it announces into m_WorkBuffer, let
 * DispatchPacketByFunctionID build a reply, and send that reply with the request's command ID and
 * Reserved value. Receives use BeginReceive together with the receiveDone event, so a Shutdown
 * from another thread can wake a waiting receive. When the loop ends, the socket is closed and
 * RemoveServiceThread is raised.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

namespace OCAPIServer
{
    public class TCPService : IService , IDisposable
    {
        /// <summary>
        /// Largest accepted payload; a start packet announcing more is rejected before anything is
        /// read into m_WorkBuffer.
        /// </summary>
        private const int MAX_BUFFER_SIZE = 2 * 1024 * 1024; // 2MB
        /// <summary>
        /// Size of the start packet, marshaled to and from CTCPCMD_PacketStart with its Length,
        /// CmdID and Reserved fields.
        /// </summary>
        private const int HEADER_SIZE = 12;

        public delegate void ServiceThreadStopHandler(TCPService tcpService);

        public static event ServiceThreadStopHandler RemoveServiceThread;

        protected string m_ServiceName = "";
        /// <summary>
        /// Set by Shutdown from another thread, and checked by the Run loop and after every receive
        /// wait.
        /// </summary>
        protected bool m_bStoped;
        protected uint m_nReserved;
        /// <summary>
        /// Command ID and payload length of the last received start packet.
        /// </summary>
        protected ushort m_nCmdID;
        /// <summary>
        /// Payload length announced by the last start packet; dispatch methods use it as the number
        /// of valid bytes in m_WorkBuffer.
        /// </summary>
        protected int m_nContentLength;
        protected byte[] m_WorkBuffer;

        private bool m_bDisposed;
        private int m_nPortNum;
        private int m_nTimeOut;
        private Socket m_WorkSocket;
        private IPEndPoint m_RemoteIPEndPoint;
        private byte[] m_SendBuffer;
        private int m_nSendBufLength;
        
        /// <summary>
        /// m_bFD_Read and m_AsyncResult are written by ReceiveCallBack and read by the receive
        /// loops after receiveDone is set. If m_bFD_Read is false after the wait, the wake came
        /// from Shutdown rather than from a completed receive.
        /// </summary>
        bool m_bFD_Read;
        byte[] m_HeaderBuf;
        IAsyncResult m_AsyncResult;
        public ManualResetEvent receiveDone = new ManualResetEvent(false);

        public TCPService(int nPortNum)
        {
            m_nPortNum = nPortNum;
            m_WorkBuffer = new byte[MAX_BUFFER_SIZE];
            // Room for the header plus a full payload.
            m_SendBuffer = new byte[MAX_BUFFER_SIZE + HEADER_SIZE];
            m_HeaderBuf = new byte[HEADER_SIZE];
        }
        ~TCPService()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        public int Port
        {
            get { return m_nPortNum; }
            set { m_nPortNum = value; }
        }

        public int TimeOut
        {
            get { return m_nTimeOut; }
            set { m_nTimeOut = value; }
        }

        public virtual string ServiceName
        {
            get { return m_ServiceName; }
            set { m_ServiceName = value; }
        }        

        public Socket WorkSocket
        {
            get { return m_WorkSocket; }
            set { m_WorkSocket = value; }
        }

        public IPEndPoint RemoteIPEndPoint
        {
            get { return m_RemoteIPEndPoint; }
            set { m_RemoteIPEndPoint = value; }
        }

        public byte[] WorkBuffer
        {
            get { return m_WorkBuffer; }
        }

        /// <summary>
        /// Subclasses override Run either to add work around it, as the Dipole service does, or to
        /// replace the loop, as the Alarm service does.
        /// </summary>
        public virtual void Run()
        {            
            TCPError lastErr = TCPError.S_OK;
            try
            {
                
                while (!m_bStoped)
                {
                    //判斷連線是否有逾時機制                    
                    if (m_nTimeOut > 0)
                    {
                        List<Socket> listSocket = new List<Socket>();
                        listSocket.Add(m_WorkSocket);
                        // Socket.Select takes microseconds, so TimeOut is in milliseconds: 30000
                        // waits 30,000,000 microseconds, which is 30 s. Select removes the socket
                        // from the list unless it is readable, so an empty list means neither data
                        // nor a close arrived in that time.
                        Socket.Select(listSocket , null , null , m_nTimeOut * 1000);
                        if(listSocket.Count == 0)
                        {
                            ServerLog.API.LogMsg(string.Format("> {0} - Timeout expired", RemoteIPEndPoint.Address.ToString()));
                            break;
                        }
                    }                    

                    // Any error status ends the loop without an exception, including a closed
                    // peer, an empty or oversized payload, or ShutDown.
                    lastErr = ReceivePackets();
                    if (lastErr != TCPError.S_OK)
                    {
                        
                        break;
                    }
                    // A reply is sent even when dispatch returns no data; in that case it is a
                    // bare start packet with length 0.
                    ProcessPacket();
                    SendResponse();
                }
            }
            catch (SocketException soex)
            {
                // The socket error code is logged as a TCPError value.
                lastErr = (TCPError)soex.ErrorCode;
                ServerLog.API.LogMsg(string.Format("> {0}:{1} - {2} Run SocketError {3} -> {4}",
                                                 RemoteIPEndPoint.Address.ToString(),
                                                 RemoteIPEndPoint.Port.ToString() ,
                                                 m_ServiceName ,
                                                 m_bStoped ? "" : "unexpected",  
                                                 lastErr));
            }
            catch (Exception ex)
            {
                ServerLog.API.LogMsg(string.Format("> {0}:{1} - {2} Run Exception {3} -> message : {4}", 
                                                RemoteIPEndPoint.Address.ToString(),
                                                RemoteIPEndPoint.Port.ToString(),
                                                m_ServiceName, 
                                                m_bStoped ? "" : "unexpected",
                                                ex.Message));
            }
            // Runs after the loop exits or a caught exception is logged. The socket is closed
            // before RemoveServiceThread handlers dispose the service.
            CloseSocket();
            ServiceThreadStopEventTrigger();
        }
        public void Shutdown()
        {
            // The flag is set before the event, so a woken receive loop sees it and returns
            // ShutDown. A thread blocked in Socket.Select or Send is not woken by this.
            m_bStoped = true;
            receiveDone.Set();
        }

        public T ByteArrayToStructure<T>(byte[] ary) where T : struct
        {
            // Reads T from the start of the array, which must hold at least Marshal.SizeOf(T)
            // bytes; pinning keeps the array from moving while its address is used.
            GCHandle h = GCHandle.Alloc(ary, GCHandleType.Pinned);
            T stuff = (T)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T));
            h.Free();
            return stuff;
        }

        public byte[] StructureToByteArray<T>(T structobj, int retSize) where T : struct
        {
            // retSize must be at least Marshal.SizeOf(T), since StructureToPtr writes the whole
            // structure into the unmanaged buffer; the first retSize bytes are returned.
            byte[] ret = new byte[retSize];
            IntPtr buf = Marshal.AllocHGlobal(retSize);
            Marshal.StructureToPtr(structobj, buf, false);
            Marshal.Copy(buf, ret, 0, retSize);
            Marshal.FreeHGlobal(buf);
            return ret;
        }

        protected virtual void Dispose(bool bDisposing)
        {
            // Repeat calls do nothing. Disposing drops the three buffers but leaves the socket to
            // CloseSocket.
            if (m_bDisposed) return;
            if (bDisposing)
            {
                m_WorkBuffer = null;
                m_SendBuffer = null;
                m_HeaderBuf = null;
            }
            m_bDisposed = true;
        }

        protected TCPError ReceivePackets()
        {
            int nContentLength = 0;
            // The payload is read only after a start packet passes the length checks in
            // RecvPacketStart.
            TCPError tcpError = RecvPacketStart(ref nContentLength);
            if (tcpError != TCPError.S_OK)
            {
                return tcpError;
            }
            tcpError = RecvPacketContent(nContentLength);
            if (tcpError != TCPError.S_OK)
            {
                return tcpError;
            }
            return tcpError;
        }

        protected virtual void ProcessPacket()
        {
            // The function header sits at the start of the payload in m_WorkBuffer, and its
            // function ID picks the action in the subclass.
            CTCPFunctionCmdSend_Header header = ByteArrayToStructure<CTCPFunctionCmdSend_Header>(m_WorkBuffer);
            ushort nFuncID = header.uFuncID;
            byte[] outReturnedBuf;

            uint outReturnedBufSz = DispatchPacketByFunctionID(nFuncID, out outReturnedBuf);
            // The reply carries the request's command ID and Reserved value unchanged.
            PreparePackets(outReturnedBuf, outReturnedBufSz, m_nCmdID , m_nReserved);
        }

        protected void PreparePackets(byte[] Data , uint nDataLength , ushort nCommandID , uint nReserved)
        {
            int nBufPos = 0;
            CTCPCMD_PacketStart StartPk;
            StartPk = new CTCPCMD_PacketStart();
            StartPk.Length = nDataLength;
            StartPk.CmdID = nCommandID;
            StartPk.Reserved = nReserved;
    
            // The start packet always fills the first HEADER_SIZE bytes and the payload follows
            // it, so an 8-byte payload gives a 20-byte send.
            byte[] startPkByte = StructureToByteArray<CTCPCMD_PacketStart>(StartPk, HEADER_SIZE);
            Array.Copy(startPkByte, 0 , m_SendBuffer , 0 , HEADER_SIZE); 
            nBufPos = HEADER_SIZE;

            // With a length of 0, Data may be null and is not read.
            if(nDataLength != 0)
            {
                Array.Copy(Data, 0, m_SendBuffer, nBufPos, Data.Length);
                nBufPos += Data.Length;
            }            
            m_nSendBufLength = nBufPos;
        }

        protected void SendResponse()
        {
            int nBytesSent = 0;
            // Send may accept fewer bytes than requested, so the loop sends the rest starting from
            // the offset reached so far.
            while (nBytesSent < m_nSendBufLength)
            { 
                int sz = m_WorkSocket.Send(m_SendBuffer, nBytesSent, m_nSendBufLength - nBytesSent, SocketFlags.None);
                nBytesSent += sz;
            }
        }

        /// <summary>
        /// Default for services that do not override it: there is no reply data, so each request
        /// gets an empty reply.
        /// </summary>
        protected virtual uint DispatchPacketByFunctionID(uint nFuncID, out byte[] output)
        {
            output = null;
            return 0;
        }

        /// <summary>
        /// Returns at once for a null socket. Setting the field to null below makes a second call
        /// a no-op.
        /// </summary>
        protected void CloseSocket()
        {
            if (m_WorkSocket == null) return;

            // The endpoint text is captured before closing so the log lines below can use it.
            string remoteIP = RemoteIPEndPoint.Address.ToString();
            string remotePort = RemoteIPEndPoint.Port.ToString();
            // Shutdown comes before Close so the peer sees an orderly end. A socket that an error
            // such as a reset left unconnected is only closed. A failure in either step is logged
            // and the next step still runs.
            try
            {
                if (m_WorkSocket.Connected) m_WorkSocket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException ex)
            {
                ServerLog.API.LogMsg(string.Format("> {0} - {1} {2}shutdown exception errorCode: {3}"
                             ,remoteIP
                             ,m_ServiceName
                             , m_bStoped ? "" : "unexpected "
                             , ex.ErrorCode));
            }
            catch (Exception ex)
            {
                ServerLog.API.LogMsg(string.Format("> {0} - {1} {2}shutdown exception. Message: {3}",
                                                  remoteIP,
                                                  m_ServiceName,
                                                  m_bStoped ? "" : "unexpected ",
                                                  ex.Message));
            }
            try
            {
                m_WorkSocket.Close();
            }
            catch (SocketException ex)
            {
                ServerLog.API.LogMsg(string.Format("> {0} - {1} {2}close exception errorCode: {3}",
                                                   remoteIP,
                                                   m_ServiceName,
                                                   m_bStoped? "" : "unexpected ",
                                                   ex.ErrorCode));
            }
            catch (Exception ex)
            {
                ServerLog.API.LogMsg(string.Format("> {0} - {1} {2}close exception. Message: {3}",
                                                  remoteIP,
                                                  m_ServiceName,
                                                  m_bStoped ? "" : "unexpected ",
                                                  ex.Message));
            }
            m_WorkSocket = null;
            ServerLog.API.LogMsg(string.Format("> {0}:{1} - {2} connection closed", remoteIP, remotePort, m_ServiceName));
        }

        protected void ServiceThreadStopEventTrigger()
        {
            // Static event: handlers see every service's end, with the ending service passed as
            // the argument.
            if (RemoveServiceThread != null)
            {
                RemoveServiceThread(this);
            }
        }


        #region Private Method
        private TCPError RecvPacketStart(ref int nContentLength)
        {
            int nReceiveSize = 0;
            int nRecv = 0;
            while (nReceiveSize < HEADER_SIZE)
            {
                // Each pass asks only for the bytes still missing, so a header that arrives split,
                // say 5 bytes and then 7, is assembled in place in m_HeaderBuf.
                m_WorkSocket.BeginReceive(m_HeaderBuf, nReceiveSize, HEADER_SIZE - nReceiveSize, SocketFlags.None, new AsyncCallback(ReceiveCallBack), null);
                // Woken by ReceiveCallBack when a receive completes, or by Shutdown.
                receiveDone.WaitOne();
                if (m_bFD_Read)
                {
                    m_bFD_Read = false;
                    try
                    {
                        // A socket error from the completed receive becomes the returned status
                        // instead of an exception.
                        nRecv = m_WorkSocket.EndReceive(m_AsyncResult);
                    }
                    catch (SocketException soex)
                    {
                        return (TCPError)soex.NativeErrorCode;
                    }
                    catch
                    {
                        return TCPError.UnKnownErr;
                    }
                }
                // Reset before the next BeginReceive so the following wait blocks until that
                // receive completes.
                receiveDone.Reset();
                // Checked after the wait, so a Shutdown during a pending receive returns ShutDown
                // whether or not data arrived.
                if(m_bStoped)
                {
                    return TCPError.ShutDown;
                }
                // A completed receive of 0 bytes means the peer closed the connection.
                if (nRecv == 0)
                {
                    return TCPError.ReceiveLengthTooShort;
                }
                nReceiveSize += nRecv;
            }

            CTCPCMD_PacketStart header = ByteArrayToStructure<CTCPCMD_PacketStart>(m_HeaderBuf);
            // Length is unsigned, so the int cast turns values above int.MaxValue negative:
            // 0x80000000 becomes -2147483648, which the check below rejects along with 0.
            nContentLength = (int)header.Length;
            m_nContentLength = nContentLength;
            m_nCmdID = header.CmdID;
            m_nReserved = header.Reserved;
            if (nContentLength <= 0)
            {
                // dumb transfer should contain a payload data.
                return TCPError.UnKnownErr;
            }
            if (nContentLength > MAX_BUFFER_SIZE)
            {
                // payload must fit into the work buffer.
                return TCPError.UnKnownErr;
            }
            return TCPError.S_OK;
        }

        private TCPError RecvPacketContent(int nContentLength)
        {
            int nReceiveSize = 0;
            int nRecv = 0;
            while (nReceiveSize < nContentLength)
            {
                // The payload is read into m_WorkBuffer from offset 0 and overwrites the previous
                // request. A 3 MB announcement never reaches this point, because RecvPacketStart
                // rejects it.
                m_WorkSocket.BeginReceive(m_WorkBuffer, nReceiveSize, nContentLength - nReceiveSize,
                                         SocketFlags.None, new AsyncCallback(ReceiveCallBack), null);
                receiveDone.WaitOne();
                if (m_bFD_Read)
                {
                    m_bFD_Read = false;
                    try
                    {
                        nRecv = m_WorkSocket.EndReceive(m_AsyncResult);
                    }
                    catch (SocketException soex)
                    {
                        return (TCPError)soex.NativeErrorCode;
                    }
                    catch
                    {
                        return TCPError.UnKnownErr;
                    }
                }
                receiveDone.Reset();
                if(m_bStoped)
                {
                    return TCPError.ShutDown;
                }
                if (nRecv <= 0)
                {
                    //lose network connection
                    return TCPError.ReceiveLengthTooShort;
                }
                nReceiveSize += nRecv;
            }
            return TCPError.S_OK;
        }

        private void ReceiveCallBack(IAsyncResult ar)
        {
            // Only records the completion; EndReceive is called by the waiting loop, which reads
            // m_AsyncResult after the event is set.
            m_AsyncResult = ar;
            m_bFD_Read = true;
            receiveDone.Set();
        }
        #endregion
    }
}
