/*
 * Runs the network side of the server. The constructor builds one TCP server and one UDP server;
 * Open starts the TCP side first and then the UDP side, and Close stops them in that same order.
 * tPortSetting only groups a port number, a mode and a timeout.
 */
using System.Net.Sockets;

namespace OCAPIServer
{
    public struct tPortSetting
    {
        public int nPortNum;
        public int nMode;
        public int nTimeOut;

        public tPortSetting(int port, int mode, int timeout)
        {
            nPortNum = port;
            nMode = mode;
            nTimeOut = timeout;
        }       
    } 

    /// <summary>
    /// OCAPI Server 
    /// </summary>
    public class OCAPIServer
    {               
        private TCPServer m_TCPServer;
        private UDPServer m_UDPServer;

        public OCAPIServer()
        {
            m_TCPServer = new TCPServer();            
            m_UDPServer = new UDPServer();
        }
        
        public void Open()
        {           
            m_TCPServer.Start();
            m_UDPServer.Start();
        }

        public void Close()
        {
            m_TCPServer.Stop();
            m_UDPServer.Stop();            
        }
    }
}
