using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Syntec.OpenCNC.Threading;

namespace OCAPIServer
{
    /// <summary>
    /// Listener of one service. Over TCP it gives each accepted connection a service and a thread,
    /// up to nMaxAcceptNo live ones. Over UDP it sends each datagram back to its sender, so a
    /// client that broadcasts learns the server's address.
    /// </summary>
    public class ListenComponent
    {
        public delegate void ServiceThreadStartHandler(TCPService tcpService, MMI_Thread ServiceThread);

        /// <summary>
        /// Raised for each accepted connection before its service thread starts.
        /// </summary>
        public static event ServiceThreadStartHandler AddServiceThread;

        /// <summary>
        /// The listen socket is polled this long, in microseconds, between checks of the stop flag.
        /// </summary>
        private const int POLL_INTERVAL = 100000;
        private const int MAX_DATAGRAM_SIZE = 65536;

        private ServiceInfo m_ServiceInfo;
        private int m_nMaxAcceptNo;
        private volatile bool m_bStop;
        private Socket m_ListenSocket;
        private byte[] m_DatagramBuffer = new byte[MAX_DATAGRAM_SIZE];
        /// <summary>
        /// Live services of this listener. Guarded by itself, since service threads remove theirs.
        /// </summary>
        private List<TCPService> m_ServiceList = new List<TCPService>();

        public ListenComponent(ServiceInfo serviceInfo, int nMaxAcceptNo)
        {
            m_ServiceInfo = serviceInfo;
            m_nMaxAcceptNo = nMaxAcceptNo;
        }

        public void TCPListenRoutine()
        {
            ListenRoutine(SocketType.Stream, ProtocolType.Tcp, AcceptConnection);
        }

        public void UDPListenRoutine()
        {
            ListenRoutine(SocketType.Dgram, ProtocolType.Udp, EchoDatagram);
        }

        /// <summary>
        /// Closing the listen socket ends a routine that waits in Poll, Accept or ReceiveFrom.
        /// </summary>
        public void RoutineStop()
        {
            m_bStop = true;
            Socket listenSocket = m_ListenSocket;
            if (listenSocket != null)
            {
                listenSocket.Close();
            }
        }

        /// <summary>
        /// Frees the place of a service whose connection ended.
        /// </summary>
        public void RemoveServiceEvent(TCPService tcpService)
        {
            lock (m_ServiceList)
            {
                m_ServiceList.Remove(tcpService);
            }
        }

        #region Private Method

        private void ListenRoutine(SocketType socketType, ProtocolType protocolType, Action readHandler)
        {
            try
            {
                m_ListenSocket = new Socket(AddressFamily.InterNetwork, socketType, protocolType);
                // A start right after a stop binds while the old port is still in TIME_WAIT.
                m_ListenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                m_ListenSocket.Bind(new IPEndPoint(IPAddress.Any, m_ServiceInfo.PortNum));
                if (socketType == SocketType.Stream)
                {
                    m_ListenSocket.Listen(m_nMaxAcceptNo);
                }
                while (!m_bStop)
                {
                    if (m_ListenSocket.Poll(POLL_INTERVAL, SelectMode.SelectRead))
                    {
                        readHandler();
                    }
                }
            }
            catch (Exception ex)
            {
                if (!m_bStop)
                {
                    ServerLog.API.LogMsg(string.Format("> port {0} listen exception. Message: {1}", m_ServiceInfo.PortNum, ex.Message));
                }
            }
            finally
            {
                if (m_ListenSocket != null)
                {
                    m_ListenSocket.Close();
                }
            }
        }

        private void AcceptConnection()
        {
            Socket workSocket = m_ListenSocket.Accept();
            IPEndPoint remoteIPEndPoint = (IPEndPoint)workSocket.RemoteEndPoint;
            TCPService tcpService = null;
            lock (m_ServiceList)
            {
                if (m_ServiceList.Count < m_nMaxAcceptNo)
                {
                    tcpService = ServiceManager.GetService(m_ServiceInfo);
                    if (tcpService != null)
                    {
                        tcpService.WorkSocket = workSocket;
                        tcpService.RemoteIPEndPoint = remoteIPEndPoint;
                        m_ServiceList.Add(tcpService);
                    }
                }
            }
            if (tcpService == null)
            {
                workSocket.Close();
                ServerLog.API.LogMsg(string.Format("> {0}:{1} - port {2} connection refused",
                                                   remoteIPEndPoint.Address.ToString(),
                                                   remoteIPEndPoint.Port,
                                                   m_ServiceInfo.PortNum));
                return;
            }

            MMI_Thread serviceThread = new MMI_Thread(tcpService.Run);
            if (AddServiceThread != null)
            {
                AddServiceThread(tcpService, serviceThread);
            }
            serviceThread.Start();
            ServerLog.API.LogMsg(string.Format("> {0}:{1} - {2} connected",
                                               remoteIPEndPoint.Address.ToString(),
                                               remoteIPEndPoint.Port,
                                               tcpService.ServiceName));
        }

        private void EchoDatagram()
        {
            EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            int nRecv = m_ListenSocket.ReceiveFrom(m_DatagramBuffer, ref remoteEndPoint);
            m_ListenSocket.SendTo(m_DatagramBuffer, nRecv, SocketFlags.None, remoteEndPoint);
        }
        #endregion
    }
}
