using System.Runtime.InteropServices;

namespace OCAPIServer
{
    public enum EServiceName
    {
        Dipole,
        Alarm,
        Update,
        FileTransfer,
        AutoConnect
    }

    public enum EInternetProtocol
    {
        TCP,
        UDP
    }

    /// <summary>
    /// Socket error codes are cast to this type, so the service's own errors are negative values
    /// that no socket error code takes.
    /// </summary>
    public enum TCPError
    {
        S_OK = 0,
        ShutDown = -100,
        ReceiveLengthTooShort = -101,
        UnKnownErr = -102
    }

    /// <summary>
    /// Start packet of every request and reply: 12 bytes with the padding after CmdID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CTCPCMD_PacketStart
    {
        public uint Length;
        public ushort CmdID;
        public uint Reserved;
    }

    /// <summary>
    /// Start of every request payload.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CTCPFunctionCmdSend_Header
    {
        public ushort uFuncID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MMI_Request_OnEventCallParams
    {
        public int nFuncID;
        public int nEventID;
        public int nParam;
    }
}
