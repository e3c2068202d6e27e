// Stand-in for the web sites, the licence server and Facebook that the product calls: a small
// HTTP/1.1 server on 127.0.0.1 that takes proxy requests (absolute addresses) and plain ones, and
// answers each from the request and its catalogue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SiteStandIn
{
    public class Request
    {
        public string Method;
        public Uri Url;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = string.Empty;

        public Dictionary<string, string> Query => ParseForm(Url.Query.TrimStart('?'));
        public Dictionary<string, string> Form => ParseForm(Body);

        public static Dictionary<string, string> ParseForm(string text)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');
                fields[WebUtility.UrlDecode(index < 0 ? pair : pair[..index])] = index < 0 ? string.Empty : WebUtility.UrlDecode(pair[(index + 1)..]);
            }
            return fields;
        }
    }

    public class Response
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public byte[] Body = Array.Empty<byte>();

        public static Response Text(string text, string contentType = "text/plain; charset=utf-8", int status = 200)
            => new Response { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
    }

    public class StandInServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Sites sites;

        public StandInServer(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            sites = new Sites(this);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Every request asked of the stand-in, as "METHOD address".</summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>What was posted to the addresses that accept and record (usage, bug reports, posts).</summary>
        public List<Request> Recorded { get; } = new List<Request>();

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    Request request = Read(stream);
                    if (request == null)
                        return;
                    lock (Requests)
                        Requests.Add(request.Method + " " + request.Url);
                    Response response;
                    try
                    {
                        response = sites.Answer(request);
                    }
                    catch (Exception ex)
                    {
                        response = Response.Text(ex.Message, status: 500);
                    }
                    // One request per connection: unlike a full HTTP/1.1 server, the answer always
                    // says "Connection: close", and the socket is closed after it.
                    string head = $"HTTP/1.1 {response.Status} {(response.Status == 200 ? "OK" : "Status")}\r\nContent-Type: {response.ContentType}\r\n"
                        + $"Content-Length: {response.Body.Length}\r\nConnection: close\r\n\r\n";
                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    if (request.Method != "HEAD")
                        stream.Write(response.Body, 0, response.Body.Length);
                }
                catch (IOException) { }
            }
        }

        private static Request Read(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return null;
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            string[] first = lines[0].Split(' ');
            var request = new Request { Method = first[0] };
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    request.Headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            string target = first[1];
            request.Url = target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? new Uri(target)
                : new Uri("http://" + request.Headers.GetValueOrDefault("Host", "localhost") + target);
            // Request bodies are read only by Content-Length; unlike a full HTTP/1.1 server, this
            // stub does not decode a chunked body.
            if (request.Headers.TryGetValue("Content-Length", out string length) && int.Parse(length) > 0)
            {
                if (request.Headers.GetValueOrDefault("Expect", "").Contains("100-continue"))
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                byte[] body = new byte[int.Parse(length)];
                int read = 0;
                while (read < body.Length)
                {
                    int n = stream.Read(body, read, body.Length - read);
                    if (n <= 0)
                        break;
                    read += n;
                }
                request.Body = Encoding.UTF8.GetString(body, 0, read);
            }
            return request;
        }

        public void Dispose() => listener.Stop();
    }
}
