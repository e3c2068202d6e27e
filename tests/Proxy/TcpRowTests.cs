/*
 * Checks that TcpRow turns a native IpHelper.TcpRow, marshalled from raw bytes, into local and
 * remote IPEndPoint values, a TcpState and a process ID.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Proxy.Extension;
using Xunit;

namespace TelmeLin.Tests.Proxy
{
    public class TcpRowTests
    {
        [Fact]
        public void NativeRowGivesEndpointsStateAndProcess()
        {
            // MIB_TCPROW_OWNER_PID: state 5 (established), 127.0.0.1:8080 to 10.1.2.3:443, pid 4242.
            byte[] native = {
                5, 0, 0, 0,  127, 0, 0, 1,  0x1F, 0x90, 0, 0,
                10, 1, 2, 3,  0x01, 0xBB, 0, 0,  0x92, 0x10, 0, 0 };
            // Pinned so the array cannot move while PtrToStructure reads from its address; it is
            // freed once the struct has been read.
            GCHandle handle = GCHandle.Alloc(native, GCHandleType.Pinned);
            IpHelper.TcpRow raw = Marshal.PtrToStructure<IpHelper.TcpRow>(handle.AddrOfPinnedObject());
            handle.Free();

            // The wrapper, not the marshalled struct, is what exposes the values asserted below.
            TcpRow row = new TcpRow(raw);

            Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 8080), row.LocalEndPoint);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("10.1.2.3"), 443), row.RemoteEndPoint);
            Assert.Equal(TcpState.Established, row.State);
            Assert.Equal(4242, row.ProcessId);
        }
    }
}
