/*
 * Builds the TCPService for a ServiceInfo, chosen by its name. Only the Dipole service is given
 * the entry's TimeOut, so the other services never time out idle clients.
 */
using System.Net.Sockets;

namespace OCAPIServer
{
    public static class ServiceManager
    {
        public static TCPService GetService(ServiceInfo serviceInfo)
        {
            //Create the Service
            TCPService tcpService = null;
            switch (serviceInfo.ServiceName)
            {
                case EServiceName.Dipole:
                    tcpService = new TCPDipoleService(serviceInfo.PortNum);
                    tcpService.TimeOut = serviceInfo.TimeOut;
                    break;
                case EServiceName.Update:
                    tcpService = new TCPUpdateService(serviceInfo.PortNum);
                    break;
                case EServiceName.Alarm:
                    tcpService = new TCPAlarmService(serviceInfo.PortNum);
                    break;
                case EServiceName.FileTransfer:
                    tcpService = new TCPFileTransferService(serviceInfo.PortNum);
                    break;
            }


            // Null for any name without a case here, such as AutoConnect.
            return tcpService;
        }
    }
}
