/*
 * Base for the TCP and UDP servers. Derived constructors register ServiceInfo entries with
 * AddService, and their Start reads the same list back through GetServiceInfoList to create one
 * listener per entry. AddService recreates a missing list and always returns true.
 */
using System.Collections.Generic;

namespace OCAPIServer
{
    public abstract class ServerBase
    {
        private List<ServiceInfo> m_ServiceInfoList = new List<ServiceInfo>();
        private EInternetProtocol m_Protocol;

        public ServerBase(EInternetProtocol protocol)
        {
            m_Protocol = protocol;
        }

        protected bool AddService(ServiceInfo service)
        {
            if (m_ServiceInfoList == null)
            {
                m_ServiceInfoList = new List<ServiceInfo>();
            }
            m_ServiceInfoList.Add(service);
            return true;
        }

        protected List<ServiceInfo> GetServiceInfoList()
        {
            return m_ServiceInfoList;
        }
        public abstract bool Start();
        public abstract bool Stop();
    }
}
