/*
 * Drives TcpParser with IPv4 packets between one client and one server and observes its two
 * events. The FlashVideoDetected handler returns the stream the body is written to, and
 * FlashVideoDownloaded is raised with the length once a body is complete. Tests cover out-of-order
 * and repeated segments, several responses on one keep-alive connection, and whether a response is
 * caught by its content type or by the first bytes of its body.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PacketDotNet;
using TelmeLin.Proxy.Extension;
using Xunit;

namespace TelmeLin.Tests.Proxy
{
    public class TcpParserTests
    {
        const string Client = "10.0.0.1", Server = "10.0.0.2";

        static IPv4Packet Segment(string src, string dst, uint seq, byte[] payload)
        {
            // Direction follows the source address: the client always uses port 5000 and the
            // server port 80, so every segment belongs to one connection.
            bool fromClient = src == Client;
            var tcp = new TcpPacket(fromClient ? (ushort)5000 : (ushort)80, fromClient ? (ushort)80 : (ushort)5000) { SequenceNumber = seq, PayloadData = payload };
            return new IPv4Packet(IPAddress.Parse(src), IPAddress.Parse(dst)) { PayloadPacket = tcp };
        }

        /// <summary>Feeds a GET and its response: the header with the first 100 bytes, then the rest in
        /// 100 byte segments, the third before the second, and the second twice.</summary>
        static (List<long> downloaded, MemoryStream caught, List<string> urls) Exchange(string contentType, byte[] body)
        {
            var parser = new TcpParser();
            var caught = new MemoryStream();
            var urls = new List<string>();
            var downloaded = new List<long>();
            // One shared stream is handed back, so every body the parser writes lands in caught;
            // both handlers record the URL they get.
            parser.FlashVideoDetected += (url, length) => { urls.Add(url); return caught; };
            parser.FlashVideoDownloaded += (url, length) => { urls.Add(url); downloaded.Add(length); };

            byte[] request = Encoding.ASCII.GetBytes("GET /videoplayback?id=abc&itag=5 HTTP/1.1\r\nHost: v1.youtube.com\r\n\r\n");
            // The request at client sequence 1000 supplies the path and Host from which the
            // reported URL is built.
            parser.ReassemblePacket(Segment(Client, Server, 1000, request), false);

            byte[] header = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\n\r\n");
            byte[] first = header.Concat(body.Take(100)).ToArray();
            uint seq = 5000;
            parser.ReassemblePacket(Segment(Server, Client, seq, first), false);
            // Sequence number of body byte 0; body offset n travels at bodySeq + n.
            uint bodySeq = seq + (uint)header.Length;
            // For a 450-byte body, Range(3, 449 / 100 - 2 = 2) gives 3 and 4, so the starts are
            // 200, 100, 100, 300, 400, and the last segment carries 50 bytes.
            foreach (int start in new[] { 200, 100, 100 }.Concat(Enumerable.Range(3, (body.Length - 1) / 100 - 2).Select(i => i * 100)))
                parser.ReassemblePacket(Segment(Server, Client, bodySeq + (uint)start, body.Skip(start).Take(100).ToArray()), false);
            return (downloaded, caught, urls);
        }

        static byte[] FlvBody()
        {
            // A repeating byte pattern, so any misordered or duplicated segment would change the
            // captured bytes.
            byte[] body = new byte[450];
            for (int i = 0; i < body.Length; i++)
                body[i] = (byte)(i * 7);
            // The first four bytes get a fixed signature; the signature test overwrites the first
            // of them to break it.
            new byte[] { 0x46, 0x4C, 0x56, 0x01 }.CopyTo(body, 0);
            return body;
        }

        [Fact]
        public void VideoResponseIsWrittenWholeAndReportedOnce()
        {
            byte[] body = FlvBody();
            var (downloaded, caught, urls) = Exchange("video/x-flv", body);

            Assert.Equal(body, caught.ToArray());
            // One entry only, so the repeated segment did not complete the body a second time.
            Assert.Equal(new long[] { body.Length }, downloaded);
            Assert.All(urls, url => Assert.Equal("http://v1.youtube.com/videoplayback?id=abc&itag=5", url));
        }

        /// <summary>One keep-alive connection: a video, a page, a second video in two segments, then the
        /// close. Each video is reported once with its own bytes, and the page is written nowhere.</summary>
        [Fact]
        public void EachVideoOfAKeepAliveConnectionIsReportedOnceWithItsOwnBytes()
        {
            byte[] body = FlvBody();
            var parser = new TcpParser();
            var caught = new List<MemoryStream>();
            var downloaded = new List<long>();
            // A new stream for each detection, so each video's bytes can be compared on their own.
            parser.FlashVideoDetected += (url, length) => { caught.Add(new MemoryStream()); return caught.Last(); };
            parser.FlashVideoDownloaded += (url, length) => downloaded.Add(length);
            byte[] videoHead = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\nContent-Length: {body.Length}\r\n\r\n");
            byte[] page = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: 13\r\n\r\n<html></html>");
            uint client = 1000, server = 5000;
            // Sends at the current sequence number for its direction, then advances that number by
            // the data length, so the stream has no gaps.
            void Send(bool fromClient, byte[] data)
            {
                parser.ReassemblePacket(fromClient ? Segment(Client, Server, client, data) : Segment(Server, Client, server, data), false);
                if (fromClient) client += (uint)data.Length; else server += (uint)data.Length;
            }

            Send(true, Encoding.ASCII.GetBytes("GET /videoplayback?id=abc&itag=5 HTTP/1.1\r\nHost: v1.youtube.com\r\n\r\n"));
            Send(false, videoHead.Concat(body).ToArray());
            Send(true, Encoding.ASCII.GetBytes("GET /watch?v=abc HTTP/1.1\r\nHost: www.youtube.com\r\n\r\n"));
            Send(false, page);
            Send(true, Encoding.ASCII.GetBytes("GET /videoplayback?id=abc&itag=34 HTTP/1.1\r\nHost: v1.youtube.com\r\n\r\n"));
            // The second video arrives split: header and 100 body bytes, then the remaining 350.
            Send(false, videoHead.Concat(body.Take(100)).ToArray());
            Send(false, body.Skip(100).ToArray());
            // Both videos are reported before Close, so completion here comes from Content-Length.
            Assert.Equal(new long[] { body.Length, body.Length }, downloaded);
            // Close must not report either video again; the page must not have opened a stream.
            parser.Close(false);

            Assert.Equal(2, downloaded.Count);
            Assert.Equal(2, caught.Count);
            Assert.All(caught, stream => Assert.Equal(body, stream.ToArray()));
        }

        /// <summary>
        /// A generic binary type is caught through the signature, a video type is caught without
        /// it, and HTML without it is not caught.
        /// </summary>
        [Theory]
        [InlineData("application/octet-stream", true, true)]
        [InlineData("video/mp4; codecs=avc1", false, true)]
        [InlineData("text/html", false, false)]
        public void ResponseIsCaughtByItsTypeOrItsFlvSignature(string contentType, bool flvBody, bool caught)
        {
            byte[] body = FlvBody();
            // Replacing the first byte with '<' removes the signature, so only the content type
            // can decide.
            if (!flvBody)
                body[0] = (byte)'<';
            var (downloaded, stream, _) = Exchange(contentType, body);

            Assert.Equal(caught ? body.Length : 0, stream.Length);
            Assert.Equal(caught ? 1 : 0, downloaded.Count);
        }
    }
}
