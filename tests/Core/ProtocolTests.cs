/*
 * Checks how the HTTP providers treat proxies. In the Free version, a proxy set in
 * ApplicationSettings is bypassed, so a fetch still returns the licence text even though that
 * proxy is dead. HttpTestProtocolProvider.TestProxy answers true for a listening proxy and false
 * for a port with no listener.
 */
using System;
using System.Net;
using VD.Core;
using VD.Core.Protocols;
using Xunit;

namespace TelmeLin.Tests.Core
{
    public class ProtocolTests
    {
        const string Eula = "http://product.example/files/EULA.txt";

        /// <summary>
        /// Binding to port 0 lets the system choose a free port; the port is read back and the
        /// listener stopped, leaving a port nothing listens on for now.
        /// </summary>
        static int DeadPort()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void InFreeTheSettingsProxyIsNotUsed()
        {
            TestSetup.UseStandIn();
            ApplicationSettings settings = ApplicationSettings.Instance;
            settings.HttpProxyUse = true;
            settings.HttpProxy = "127.0.0.1";
            // The proxy points at a dead port, so the fetch below can only succeed if the setting
            // is ignored.
            settings.HttpPort = DeadPort().ToString();
            try
            {
                Assert.Equal(FunctionalityManagementCore.ApplicationVersion.Free, FunctionalityManagementCore.Instance.Version);
                Assert.Contains("LICENSE AGREEMENT", ProtocolProviderFactory.GetProvider(Eula).GetData(new ResourceLocation(Eula)));
            }
            finally
            {
                // Only proxy use is switched off again, in finally, because
                // ApplicationSettings.Instance is shared with other tests.
                settings.HttpProxyUse = false;
            }
        }

        [Fact]
        public void ProxyTestTellsWhetherTheProxyAnswers()
        {
            TestSetup.UseStandIn();
            Assert.True(new HttpTestProtocolProvider(new HttpFtpProtocolParametersSettingsProxy { UseProxy = true, ProxyAddress = "127.0.0.1", ProxyPort = TestSetup.Server.Port }).TestProxy());
            Assert.False(new HttpTestProtocolProvider(new HttpFtpProtocolParametersSettingsProxy { UseProxy = true, ProxyAddress = "127.0.0.1", ProxyPort = DeadPort() }).TestProxy());
        }
    }
}
