/*
 * Describes one service to start: its name, protocol and port, plus a timeout that the
 * three-argument constructor leaves at 0, which TCPService.Run treats as no idle timeout.
 */
namespace OCAPIServer
{
    public struct ServiceInfo
    {
        public EServiceName ServiceName;
        public EInternetProtocol Mode;
        public int PortNum;
        public int TimeOut;

        public ServiceInfo(EServiceName name, EInternetProtocol mode, int port, int timeout)
        {
            ServiceName = name;
            Mode = mode;
            PortNum = port;
            TimeOut = timeout;
        }

        public ServiceInfo(EServiceName name, EInternetProtocol mode, int port)
        {
            ServiceName = name;
            Mode = mode;
            PortNum = port;
            TimeOut = 0;
        }
    }
}
