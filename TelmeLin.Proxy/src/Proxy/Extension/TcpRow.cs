/*
 * Wraps one row of a TCP connection table: it copies the connection state and owning process id,
 * and turns the raw address and port fields into IPEndPoint values that read-only properties
 * expose.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Proxy.Extension
{
    public class TcpRow
    {
        IPEndPoint localEndPoint;
        IPEndPoint remoteEndPoint;
        TcpState state;
        int processId;

        public TcpRow(IpHelper.TcpRow tcpRow)
        {            
            state = tcpRow.state;
            processId = tcpRow.owningPid;

            // The port is built with byte 1 as the high byte and byte 2 as the low byte, while
            // bytes 3 and 4 go above bit 16. For bytes 0x1F, 0x90, 0, 0 the port is 0x1F00 + 0x90
            // = 8080.
            int localPort = (tcpRow.localPort1 << 8) + tcpRow.localPort2 + (tcpRow.localPort3 << 24) + (tcpRow.localPort4 << 16);
            long localAddress = tcpRow.localAddr;
            localEndPoint = new IPEndPoint(localAddress, localPort);

            int remotePort = (tcpRow.remotePort1 << 8) + tcpRow.remotePort2 + (tcpRow.remotePort3 << 24) + (tcpRow.remotePort4 << 16);
            long remoteAddress = tcpRow.remoteAddr;
            remoteEndPoint = new IPEndPoint(remoteAddress, remotePort);
        }

        public IPEndPoint LocalEndPoint
        {
            get { return localEndPoint; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }

        public TcpState State
        {
            get { return state; }
        }

        public int ProcessId
        {
            get { return processId; }
        }
    }
}
