/*
 * Runs the four TCP services, each on a fixed port, and tracks every client connection. Start
 * gives each service a ListenComponent on its own thread. Listeners report accepted connections
 * through AddServiceThread, and services report their end through RemoveServiceThread; both are
 * handled here under m_mutServiceDic. Dipole sessions also raise start and stop events. These are
 * used to count Dipole clients, to hold PLC bit 99 at 1 while any is connected, and to drop a
 * client's other connections when its Dipole session ends. Stop ends the listeners first, then
 * every service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Syntec.OpenCNC.Threading;

namespace OCAPIServer
{
    public class TCPServer : ServerBase
    {
        /// <summary>
        /// Guards m_ServiceDictionary (changed by listener and service threads), the Dipole client
        /// count and the clearing of m_ListenRoutineDictionary.
        /// </summary>
        private static Mutex m_mutServiceDic = new Mutex();
        private const int MAX_ACCEPT_NO = 4;
        private Dictionary<ListenComponent, MMI_Thread> m_ListenRoutineDictionary = new Dictionary<ListenComponent,MMI_Thread>();
        private Dictionary<TCPService, MMI_Thread> m_ServiceDictionary = new Dictionary<TCPService, MMI_Thread>();
       

        private int m_ClientNum;
        private bool m_bServerCloseState;
        private int m_nTimeOut = -1;

        public TCPServer()
            : base(EInternetProtocol.TCP)
        {
            //Add Dipole , Alarm , Update , FileTransfer service to list

            AddService(new ServiceInfo(EServiceName.Dipole, EInternetProtocol.TCP, 5566 , GetTimeOut()));
            AddService(new ServiceInfo(EServiceName.Alarm, EInternetProtocol.TCP, 5568));
            AddService(new ServiceInfo(EServiceName.Update, EInternetProtocol.TCP, 5570));
            AddService(new ServiceInfo(EServiceName.FileTransfer, EInternetProtocol.TCP, 5572));
            
            // These events are static, so the handlers receive events from every service instance
            // of those classes.
            TCPDipoleService.ServiceStartEvent += new EventHandler(TCPServer_ServiceStartEvent);
            TCPDipoleService.ServiceStopEvent += new EventHandler(TCPServer_ServiceStopEvent);
            ListenComponent.AddServiceThread += new ListenComponent.ServiceThreadStartHandler(TCPServer_AddServiceThread);
            TCPService.RemoveServiceThread += new TCPService.ServiceThreadStopHandler(TCPService_RemoveServiceThread);
            
        }

        public override bool Start()
        {
            List<ServiceInfo> listSvcInfo = GetServiceInfoList();
            for (int i = 0; i < listSvcInfo.Count; i++)
            {                
                ListenComponent listenBind = new ListenComponent(listSvcInfo[i], MAX_ACCEPT_NO);
                MMI_Thread listenThread = new MMI_Thread(listenBind.TCPListenRoutine);
                listenThread.Start();                
                // Each listener is kept with its thread so Stop can stop it and wait for that
                // thread.
                m_ListenRoutineDictionary.Add(listenBind, listenThread);

            }            
            return true;
        }

        public override bool Stop()
        {
            // Each listener is stopped and its thread joined before the next one, and all of this
            // happens before any service is shut down.
            foreach (var keyValPair in m_ListenRoutineDictionary)
            {
                keyValPair.Key.RoutineStop();
                keyValPair.Value.Join();
            }
            m_mutServiceDic.WaitOne();
            m_ListenRoutineDictionary.Clear();
            m_mutServiceDic.ReleaseMutex();
            ServerLog.API.LogMsg("all listen routine close done");

            //close process service thread            
            m_bServerCloseState = true; //if true then skip close process in remove service event            
            // The flag set above makes RemoveServiceThread return early, but a service that passed
            // that check before may still remove itself, so this loop runs over a copy taken under
            // the mutex. The dictionary is cleared under the mutex afterwards.
            m_mutServiceDic.WaitOne();
            Dictionary<TCPService, MMI_Thread> dicServices = new Dictionary<TCPService, MMI_Thread>(m_ServiceDictionary);
            m_mutServiceDic.ReleaseMutex();
            foreach (var keyValPair in dicServices)
            {                
                // Shutdown only sets the stop flag and wakes the receive wait; Join then waits for
                // the service thread to close its socket and leave Run.
                keyValPair.Key.Shutdown();
                keyValPair.Value.Join();                
            }
            m_mutServiceDic.WaitOne();
            m_ServiceDictionary.Clear();
            m_mutServiceDic.ReleaseMutex();
            ServerLog.API.LogMsg("all service close done");
            return true;
        }

        private int GetTimeOut()
        {
            // Read from the configuration once and cached; -1 means not yet read.
            if (m_nTimeOut < 0)
            {
                try
                {
                    m_nTimeOut = int.Parse(Syntec.MMICommon.Dipole.ConfigFile.GetConfigNodeValue("TimeOut"));
                }
                catch
                {
                    // A missing or non-numeric value gives 0, which disables the Dipole idle
                    // timeout.
                    m_nTimeOut = 0;
                }
            }
            return m_nTimeOut;
        }

        private void TCPServer_ServiceStartEvent(object sender , EventArgs e)
        {
            m_mutServiceDic.WaitOne();
            // Only the 0 to 1 transition sets the bit, and only the 1 to 0 transition in the stop
            // handler clears it.
            if (m_ClientNum == 0)
            {
                Syntec.OpenCNC.Cnc.PLC.SBit[99] = 1;
            }
            m_ClientNum++;
            m_mutServiceDic.ReleaseMutex();
        }

        private void TCPServer_ServiceStopEvent(object sender, EventArgs e)
        {
            m_mutServiceDic.WaitOne();
            m_ClientNum--;
            if (m_ClientNum == 0)
            {
                Syntec.OpenCNC.Cnc.PLC.SBit[99] = 0;
            }

            //close other existing connections from the same ip.
            TCPService thisService = (TCPService)sender;

            // Matches are gathered under the mutex and shut down after it is released. The ending
            // Dipole service has already removed itself through RemoveServiceThread, because its
            // base Run raises that before ServiceStopEvent.
            Dictionary<TCPService, MMI_Thread> dicTemp = new Dictionary<TCPService, MMI_Thread>();
            foreach (KeyValuePair<TCPService, MMI_Thread> keyValPair in m_ServiceDictionary)
            {
                string localIP = thisService.RemoteIPEndPoint.Address.ToString();
                string IP = keyValPair.Key.RemoteIPEndPoint.Address.ToString();
                if (localIP == IP)
                {
                    dicTemp.Add(keyValPair.Key, keyValPair.Value);
                }
            }
            m_mutServiceDic.ReleaseMutex();

            foreach (KeyValuePair<TCPService, MMI_Thread> keyValPair in dicTemp )
            {
                // Port 5566 is the Dipole port, so other Dipole sessions from the same address
                // stay open. For a client with a Dipole and an Alarm connection, ending the Dipole
                // session shuts down the Alarm one.
                if(keyValPair.Key.Port != 5566)
                { 
                    keyValPair.Key.Shutdown();
                }
            }
        }

        private void TCPServer_AddServiceThread(TCPService tcpService , MMI_Thread ServiceThread)
        {
            m_mutServiceDic.WaitOne();
            m_ServiceDictionary.Add(tcpService, ServiceThread);
            m_mutServiceDic.ReleaseMutex();
        }

        private void TCPService_RemoveServiceThread(TCPService tcpService)
        {
            // While Stop runs, Stop itself joins and clears the services, so a service that ends
            // during that time is neither disposed nor removed here.
            if(m_bServerCloseState)
            {
                return;
            }

            m_mutServiceDic.WaitOne();
            foreach (var keyValPair in m_ListenRoutineDictionary)
            {
                // Every listener is given the service to drop before the service is disposed and
                // removed from the dictionary.
                keyValPair.Key.RemoveServiceEvent(tcpService);
            }
            tcpService.Dispose();

            m_ServiceDictionary.Remove(tcpService);
            m_mutServiceDic.ReleaseMutex();
        }      
    }
}
