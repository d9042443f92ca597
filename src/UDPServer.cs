/*
 * Runs the UDP listener for the AutoConnect service on port 8000. Start creates a ListenComponent,
 * plus a thread running its UDPListenRoutine, for each registered entry; with the one entry added
 * in the constructor, the two fields hold that pair. Stop asks the listener to stop and then
 * aborts its thread instead of joining it.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using Syntec.OpenCNC.Threading;

namespace OCAPIServer
{
    public class UDPServer : ServerBase
    {
        private const int MAX_ACCEPT_NO = 4;
        private ListenComponent m_listenComponent;
        private MMI_Thread m_listenRoutine;

        public UDPServer() 
            : base(EInternetProtocol.UDP)
        {
            AddService(new ServiceInfo(EServiceName.AutoConnect, EInternetProtocol.UDP, 8000));
        }

        public override bool Start()
        {
            List<ServiceInfo> listSvcInfo = GetServiceInfoList();
            for (int i = 0; i < listSvcInfo.Count; i++)
            {
                m_listenComponent = new ListenComponent(listSvcInfo[i], MAX_ACCEPT_NO);
                m_listenRoutine = new MMI_Thread(m_listenComponent.UDPListenRoutine);
                m_listenRoutine.Start();
            }
            return true;
        }

        public override bool Stop()
        {
            m_listenComponent.RoutineStop();
            m_listenRoutine.Abort();
            return true;
        }
    }
}
