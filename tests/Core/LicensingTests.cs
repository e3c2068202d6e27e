/*
 * Checks licence handling on the shared FunctionalityManagementCore instance. A key the server
 * refuses leaves the application at the Free version and writes no key file, in either the
 * per-user or the machine-wide data folder. A licence server that cannot be reached surfaces as
 * TelmeLinException, and Free is kept. In Free, every LimitedFunctions value is unavailable, and
 * FunctionUnavailable is raised only when the caller passes true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VD.Core;
using Xunit;

namespace TelmeLin.Tests.Core
{
    public class LicensingTests
    {
        /// <summary>
        /// One singleton serves every test, so state changed by one test is seen by the others;
        /// each test here expects the Free version.
        /// </summary>
        static readonly FunctionalityManagementCore Core = FunctionalityManagementCore.Instance;

        [Fact]
        public void RefusedLicenceLeavesFreeAndStoresNothing()
        {
            TestSetup.UseStandIn();

            Assert.False(Core.ValidateLicense("AAAA-BBBB-CCCC-DDDD"));

            Assert.Contains(TestSetup.Server.Requests, r => r == "POST http://product.example/license/validate");
            Assert.Equal(FunctionalityManagementCore.ApplicationVersion.Free, Core.Version);
            // Both the data folder and the machine-wide TelmeLin folder are checked, so a refused
            // key must be stored in neither.
            Assert.False(File.Exists(Path.Combine(ApplicationSettings.DataFolder, "license.key")));
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelmeLin", "license.key")));
        }

        [Fact]
        public void UnreachableLicenceServerGivesTelmeLinException()
        {
            // Default web requests go through a proxy at loopback port 1, where normally nothing
            // listens, so validation cannot reach the licence server.
            System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("127.0.0.1", 1);
            try
            {
                Assert.Throws<TelmeLinException>(() => Core.ValidateLicense("AAAA-BBBB-CCCC-DDDD"));
            }
            finally
            {
                TestSetup.UseStandIn();
            }
            Assert.Equal(FunctionalityManagementCore.ApplicationVersion.Free, Core.Version);
        }

        [Fact]
        public void FreeHasNoLimitedFunctionAndTellsOnlyWhenAsked()
        {
            var told = new List<FunctionalityManagementCore.LimitedFunctions>();
            EventHandler<FunctionalityManagementCore.FunctionUnavailableEventArgs> handler = (s, e) => told.Add(e.Function);
            Core.FunctionUnavailable += handler;
            try
            {
                foreach (var function in Enum.GetValues<FunctionalityManagementCore.LimitedFunctions>())
                {
                    // Each value is asked twice, silently and then with the event requested, so
                    // the handler should record every enum value exactly once, in enum order.
                    Assert.False(Core.CheckAvailability(function, false));
                    Assert.False(Core.CheckAvailability(function, true, "owner"));
                }
            }
            finally
            {
                // Unsubscribed in finally because Core is shared; a leftover handler would keep
                // filling this list during other tests.
                Core.FunctionUnavailable -= handler;
            }
            Assert.Equal(Enum.GetValues<FunctionalityManagementCore.LimitedFunctions>(), told);
        }
    }
}
