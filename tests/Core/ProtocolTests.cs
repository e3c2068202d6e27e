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

        [Fact]
        public void DataIsReadThroughTheSettingsProxyOnlyWhenItIsUsed()
        {
            TestSetup.UseStandIn();
            Assert.Contains("LICENSE AGREEMENT", ProtocolProviderFactory.GetProvider(Eula).GetData(new ResourceLocation(Eula)));

            int asked = TestSetup.Server.Requests.Count;
            ApplicationSettings.Instance.HttpProxyUse = false;
            try
            {
                Assert.Throws<WebException>(() => ProtocolProviderFactory.GetProvider(Eula).GetData(new ResourceLocation(Eula)));
            }
            finally
            {
                TestSetup.UseStandIn();
            }
            Assert.Equal(asked, TestSetup.Server.Requests.Count);
        }

        [Fact]
        public void ProxyTestTellsWhetherTheProxyAnswers()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Assert.True(new HttpTestProtocolProvider(new HttpFtpProtocolParametersSettingsProxy { UseProxy = true, ProxyAddress = "127.0.0.1", ProxyPort = TestSetup.Server.Port }).TestProxy());
            Assert.False(new HttpTestProtocolProvider(new HttpFtpProtocolParametersSettingsProxy { UseProxy = true, ProxyAddress = "127.0.0.1", ProxyPort = deadPort }).TestProxy());
        }
    }
}
