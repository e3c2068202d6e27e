/*
 * Feeds hand-built IPv4/TCP packets to HistoryCatcher.ProcessPacket and checks what it saves in
 * ApplicationSettings.Instance.AutomaticDirectory and logs to LogManager. Requests and responses
 * on interleaved connections are matched by connection. Only the video response is written, as one
 * file holding the whole body, and one log item names both its source address and the file. A
 * response with no request before it on its connection is skipped. On a keep-alive connection only
 * the video is kept, named from host and path rather than the long query.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PacketDotNet;
using TelmeLin.Proxy.Extension;
using VD.Core;
using VD.Core.ErrorManagement;
using Xunit;

namespace TelmeLin.Tests.Proxy
{
    public class HistoryCatcherTests
    {
        /// <summary>
        /// The text and optional body bytes become the TCP payload, seq sets the sequence number
        /// and fin sets the FIN flag.
        /// </summary>
        static IPv4Packet Segment(string src, ushort srcPort, string dst, ushort dstPort, uint seq, string text, byte[] body = null, bool fin = false)
        {
            byte[] payload = Encoding.ASCII.GetBytes(text).Concat(body ?? new byte[0]).ToArray();
            var tcp = new TcpPacket(srcPort, dstPort) { SequenceNumber = seq, PayloadData = payload, Finished = fin };
            return new IPv4Packet(IPAddress.Parse(src), IPAddress.Parse(dst)) { PayloadPacket = tcp };
        }

        /// <summary>Without a Content-Length the video is reported when its connection closes.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VideoOfOneOfTwoConnectionsLandsInOneFile(bool withLength)
        {
            string folder = TestSetup.NewFolder();
            // Each test gets a new folder, so a single file in it can only be the caught video.
            ApplicationSettings.Instance.AutomaticDirectory = folder;
            byte[] video = SiteStandIn.Catalogue.VideoBytes;
            string videoHead = "HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\n" + (withLength ? $"Content-Length: {video.Length}\r\n" : "") + "\r\n";
            string page = "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 13\r\n\r\n<html></html>";
            int logged = LogManager.Instance.Items.Count;
            var catcher = new HistoryCatcher();

            // The two requests use different client ports and servers, so the two connections are
            // told apart by their endpoints.
            catcher.ProcessPacket(Segment("10.0.0.1", 5000, "10.0.0.2", 80, 100, "GET /videoplayback?id=cats01&itag=5 HTTP/1.1\r\nHost: v1.youtube.com\r\n\r\n"));
            catcher.ProcessPacket(Segment("10.0.0.1", 5001, "10.0.0.3", 80, 900, "GET / HTTP/1.1\r\nHost: www.example.com\r\n\r\n"));
            // Header plus the first 4000 body bytes; the rest follows later at sequence 7000 +
            // header length + 4000, with the page answer arriving in between.
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5000, 7000, videoHead, video.Take(4000).ToArray()));
            catcher.ProcessPacket(Segment("10.0.0.3", 80, "10.0.0.1", 5001, 3000, page));
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5000, 7000 + (uint)videoHead.Length + 4000, "", video.Skip(4000).ToArray()));
            // The page connection closes first and must write nothing; the video connection's FIN
            // follows at the sequence just past its body.
            catcher.ProcessPacket(Segment("10.0.0.3", 80, "10.0.0.1", 5001, 3000 + (uint)page.Length, "", fin: true));
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5000, 7000 + (uint)videoHead.Length + (uint)video.Length, "", fin: true));

            string file = Assert.Single(Directory.GetFiles(folder));
            Assert.Equal(video, File.ReadAllBytes(file));
            // Exactly one new log item, so the page produced none.
            LogItem item = Assert.Single(LogManager.Instance.Items.Skip(logged));
            Assert.Contains("http://v1.youtube.com/videoplayback?id=cats01&itag=5", item.Description);
            Assert.Contains(Path.GetFileName(file), item.Description);
        }

        [Fact]
        public void KeepAliveVideoIsCaughtAloneUnderABoundedNameAndAnAnswerWithoutRequestIsSkipped()
        {
            string folder = TestSetup.NewFolder();
            ApplicationSettings.Instance.AutomaticDirectory = folder;
            byte[] video = SiteStandIn.Catalogue.VideoBytes;
            string videoHead = $"HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\nContent-Length: {video.Length}\r\n\r\n";
            string css = "HTTP/1.1 200 OK\r\nContent-Type: text/css\r\nContent-Length: 10\r\n\r\nbody {a:b}";
            // The query runs past 400 characters, which the expected file name leaves out.
            string first = "GET /videoplayback?id=cats01&sig=" + new string('x', 400) + " HTTP/1.1\r\nHost: v1.youtube.com\r\n\r\n";
            int logged = LogManager.Instance.Items.Count;
            var catcher = new HistoryCatcher();

            // A complete video response and its close on port 5001, with no request before it; it
            // must leave no file.
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5001, 3000, videoHead, video));
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5001, 3000 + (uint)(videoHead.Length + video.Length), "", fin: true));
            catcher.ProcessPacket(Segment("10.0.0.1", 5000, "10.0.0.2", 80, 100, first));
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5000, 7000, videoHead, video));
            // A second request on the same keep-alive connection, answered with CSS, which must
            // neither be saved nor added to the video.
            catcher.ProcessPacket(Segment("10.0.0.1", 5000, "10.0.0.2", 80, 100 + (uint)first.Length, "GET /style.css HTTP/1.1\r\nHost: v1.youtube.com\r\n\r\n"));
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5000, 7000 + (uint)(videoHead.Length + video.Length), css));
            catcher.ProcessPacket(Segment("10.0.0.2", 80, "10.0.0.1", 5000, 7000 + (uint)(videoHead.Length + video.Length + css.Length), "", fin: true));

            string file = Assert.Single(Directory.GetFiles(folder));
            // Host and path joined by an underscore, with .flv added; the query is left out.
            Assert.Equal("v1.youtube.com_videoplayback.flv", Path.GetFileName(file));
            Assert.Equal(video, File.ReadAllBytes(file));
            Assert.Single(LogManager.Instance.Items.Skip(logged));
        }
    }
}
