/*
 * TCPService that only sets its name in log lines to Update(5570).
 */
namespace OCAPIServer
{
    public class TCPUpdateService : TCPService
    {
        public TCPUpdateService(int nPortNum) :
            base(nPortNum)
        {
            m_ServiceName = "Update(5570)";
        }
    }
}
