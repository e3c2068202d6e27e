using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Proxy.Extension
{
    /// <summary>
    /// The IP Helper API's structures.
    /// </summary>
    public static class IpHelper
    {
        /// <summary>
        /// MIB_TCPROW_OWNER_PID: the ports are in network byte order, in the low two bytes of their
        /// double word.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TcpRow
        {
            public TcpState state;
            public uint localAddr;
            public byte localPort1;
            public byte localPort2;
            public byte localPort3;
            public byte localPort4;
            public uint remoteAddr;
            public byte remotePort1;
            public byte remotePort2;
            public byte remotePort3;
            public byte remotePort4;
            public int owningPid;
        }
    }
}
