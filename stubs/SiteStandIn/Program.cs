// Stand-in for the web sites, the licence server and Facebook that the product calls: an HTTP
// proxy on 127.0.0.1 that answers for them. Start: dotnet run --project stubs/SiteStandIn -- PORT
using System;
using System.Threading;

namespace SiteStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8888;
            using (StandInServer server = new StandInServer(port))
            {
                server.Start();
                Console.WriteLine("Site stand-in listening as an HTTP proxy on 127.0.0.1:{0}", server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
