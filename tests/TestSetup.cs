using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using SiteStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelmeLin.Tests
{
    /// <summary>
    /// The tests share the program's singletons: the user's folders point into a fresh temporary
    /// folder, and one stand-in web serves every test.
    /// </summary>
    public static class TestSetup
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "telmelin-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly StandInServer Server = StartServer();

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        static StandInServer StartServer()
        {
            var server = new StandInServer();
            server.Start();
            return server;
        }

        /// <summary>Points the system's proxy at the stand-in web, as the README does.</summary>
        public static void UseStandIn()
        {
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Server.Port);
        }

        /// <summary>A new folder under the tests' root.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
