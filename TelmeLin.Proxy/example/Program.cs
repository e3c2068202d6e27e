/*
 * Runs two library entry points on input built by hand. TcpParser reassembles a request and a
 * response split into packets and passes the detected video's stream and length to the handlers.
 * YouTubeInfoHandler reads a watch page's flash variables into items of an in-memory cache, and
 * the items are then printed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PacketDotNet;
using TelmeLin.Proxy;
using TelmeLin.Proxy.Extension;
using TelmeLin.Proxy.Extenstion.VideoInfoHandling;

namespace TelmeLin.Proxy.Example
{
    /// <summary>
    /// Runs the library on input it builds itself: the packets of an HTTP exchange that carries a
    /// video, and a watch page with its video information, read into a small in-memory cache.
    /// </summary>
    class Program
    {
        /// <summary>
        /// A minimal ICache: a lookup returns the first item that lists the URL among its
        /// locations, or null, and items are appended in order, duplicates included.
        /// </summary>
        class MemoryCache : ICache
        {
            public List<CacheItem> Items = new List<CacheItem>();
            public CacheItem GetCachedItem(string url) { return Items.FirstOrDefault(i => i.ItemLocations.Contains(url)); }
            public void AppendItemToCache(CacheItem item) { Items.Add(item); }
        }

        static IPv4Packet Packet(string src, ushort srcPort, string dst, ushort dstPort, uint seq, byte[] data)
        {
            TcpPacket tcp = new TcpPacket(srcPort, dstPort) { SequenceNumber = seq, PayloadData = data };
            return new IPv4Packet(IPAddress.Parse(src), IPAddress.Parse(dst)) { PayloadPacket = tcp };
        }

        static void Main()
        {
            // Job 1: a video caught from the packets of an HTTP exchange.
            byte[] video = new byte[] { 0x46, 0x4C, 0x56, 0x01 }.Concat(Enumerable.Repeat((byte)1, 996)).ToArray();
            byte[] request = Encoding.ASCII.GetBytes("GET /videoplayback?id=abc&itag=5 HTTP/1.1\r\nHost: v1.youtube.com\r\n\r\n");
            // The four leading bytes plus 996 filler bytes make the body exactly the 1000 bytes
            // that Content-Length declares.
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: video/x-flv\r\nContent-Length: 1000\r\n\r\n").Concat(video).ToArray();

            TcpParser parser = new TcpParser();
            MemoryStream caught = new MemoryStream();
            // Every detected video is given the same stream, caught, and the downloaded event
            // prints the URL and length.
            parser.FlashVideoDetected += (url, length) => caught;
            parser.FlashVideoDownloaded += (url, length) => Console.WriteLine("Caught video {0}, {1} bytes", url, length);
            parser.ReassemblePacket(Packet("192.0.2.1", 5000, "192.0.2.2", 80, 1, request), false);
            // The response goes in 500-byte slices whose sequence numbers are 7000 plus their
            // offset, so the slices are contiguous: 7000, 7500, and so on, with a shorter last
            // slice.
            for (int offset = 0; offset < response.Length; offset += 500)
                parser.ReassemblePacket(Packet("192.0.2.2", 80, "192.0.2.1", 5000, 7000 + (uint)offset, response.Skip(offset).Take(500).ToArray()), false);

            // Job 2: a watch page read into the cache.
            string info = "status=ok&title=" + WebUtility.UrlEncode("A small video") + "&fmt_url_map="
                + WebUtility.UrlEncode("5|http://v1.youtube.com/videoplayback?id=abc&itag=5,34|http://v1.youtube.com/videoplayback?id=abc&itag=34");
            // The video information is HTML-encoded into a flashvars attribute, so its &
            // separators appear as &amp; in the page.
            string page = "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n<html><embed flashvars=\"" + WebUtility.HtmlEncode(info) + "\"/></html>";
            MemoryCache cache = new MemoryCache();
            YouTubeInfoHandler handler = new YouTubeInfoHandler(cache);
            string watch = "http://www.youtube.com/watch?v=abc";
            // The page is passed on only when the handler takes the requested URL.
            if (handler.HandleRequestedResult(watch, new StringDictionary()))
                handler.HandleReceivedResult(watch, new StringDictionary(), new MemoryStream(Encoding.UTF8.GetBytes(page)));
            foreach (CacheItem item in cache.Items)
                Console.WriteLine("Cache item \"{0}\" from {1}: {2}", item.Caption, item.RefererURL, string.Join(", ", item.ItemLocations));
        }
    }
}
