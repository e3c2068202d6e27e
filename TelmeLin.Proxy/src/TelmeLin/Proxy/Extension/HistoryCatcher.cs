/*
 * Catches HTTP videos from captured traffic. Start opens each capture device with a TCP port-80
 * filter, and each arriving IPv4/TCP packet goes to ProcessPacket. ProcessPacket keys the
 * connection by both of its ends, so both directions share one TcpParser. It also retires parsers
 * on FIN, RST or idleness. Each parser carries two handlers: one opens a new file in
 * AutomaticDirectory and records it in unreported, and the other closes that file and logs the
 * catch. The sync lock guards parsers and unreported in ProcessPacket and Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NLog;
using PacketDotNet;
using SharpPcap;
using VD.Core;
using VD.Core.ErrorManagement;

namespace TelmeLin.Proxy.Extension
{
    /// <summary>
    /// Catches the videos of the browser's traffic: every TCP connection on port 80 goes to a
    /// TcpParser of its own, and each video it finds is written into a new file of the settings'
    /// AutomaticDirectory, named by its address's host and path.
    /// </summary>
    public class HistoryCatcher
    {
        private const string FILTER = "tcp port 80";
        private const string ANY_DEVICE = "any";
        private const int MAX_NAME_LENGTH = 100;
        /// <summary>
        /// A connection idle longer than this is closed only while some later packet is processed,
        /// so a silent capture sweeps nothing.
        /// </summary>
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(2);
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly object sync = new object();
        /// <summary>
        /// Keyed by the sorted endpoint pair built in ProcessPacket.
        /// </summary>
        private readonly Dictionary<string, TcpParser> parsers = new Dictionary<string, TcpParser>();
        /// <summary>
        /// Holds a parser's file stream from detection until its download event closes it;
        /// Close(parser) checks whether an entry is present.
        /// </summary>
        private readonly Dictionary<TcpParser, FileStream> unreported = new Dictionary<TcpParser, FileStream>();
        /// <summary>
        /// Only devices that opened and started without error, so Stop touches no failed device.
        /// </summary>
        private readonly List<ICaptureDevice> devices = new List<ICaptureDevice>();

        /// <summary>
        /// Opens each capture device on TCP port 80, but Linux's "any", which repeats the others'
        /// packets.
        /// </summary>
        public void Start()
        {
            logger.Trace("Start");
            foreach (ICaptureDevice device in CaptureDeviceList.Instance.Where(device => device.Name != ANY_DEVICE))
            {
                try
                {
                    // If any step here throws, the catch unhooks the handler and closes the
                    // device, and it never reaches devices.
                    device.OnPacketArrival += Device_OnPacketArrival;
                    // Non-promiscuous mode with a 1000 ms read timeout.
                    device.Open(DeviceModes.None, 1000);
                    device.Filter = FILTER;
                    device.StartCapture();
                    devices.Add(device);
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to capture on " + device.Name, ex);
                    device.OnPacketArrival -= Device_OnPacketArrival;
                    device.Close();
                }
            }
        }

        /// <summary>
        /// Ends the capture and closes every parser.
        /// </summary>
        public void Stop()
        {
            logger.Trace("Stop");
            foreach (ICaptureDevice device in devices)
            {
                try
                {
                    device.OnPacketArrival -= Device_OnPacketArrival;
                    device.StopCapture();
                    device.Close();
                }
                catch (Exception ex)
                {
                    logger.DebugException("Unable to stop capturing on " + device.Name, ex);
                }
            }
            // Emptied so a later Stop does not revisit closed devices.
            devices.Clear();
            lock (sync)
            {
                // Stop calls the parser's own parameterless Close here, not the private
                // Close(parser) overload.
                foreach (TcpParser parser in parsers.Values)
                    parser.Close();
                parsers.Clear();
                unreported.Clear();
            }
        }

        /// <summary>
        /// A packet that can't be handled is logged, and the capture goes on.
        /// </summary>
        private void Device_OnPacketArrival(object sender, PacketCapture e)
        {
            try
            {
                RawCapture raw = e.GetPacket();
                // Extract yields null for non-IPv4 frames such as IPv6; those, and IPv4 packets
                // without a TCP payload, are skipped.
                IPv4Packet ipPacket = Packet.ParsePacket(raw.LinkLayerType, raw.Data).Extract<IPv4Packet>();
                if (ipPacket != null && ipPacket.PayloadPacket is TcpPacket)
                    ProcessPacket(ipPacket);
            }
            catch (Exception ex)
            {
                logger.DebugException("Unable to handle a packet", ex);
            }
        }

        /// <summary>
        /// Hands an IPv4/TCP packet to the parser of its connection; FIN or RST closes it.
        /// </summary>
        public void ProcessPacket(IPv4Packet ipPacket)
        {
            TcpPacket tcpPacket = (TcpPacket)ipPacket.PayloadPacket;
            string[] ends = new string[] { ipPacket.SourceAddress + ":" + tcpPacket.SourcePort, ipPacket.DestinationAddress + ":" + tcpPacket.DestinationPort };
            Array.Sort(ends, StringComparer.Ordinal);
            string key = ends[0] + "-" + ends[1];
            lock (sync)
            {
                TcpParser parser;
                if (!parsers.TryGetValue(key, out parser))
                {
                    parser = CreateParser();
                    parsers.Add(key, parser);
                }
                // The packet is reassembled before the FIN/RST check, so a closing segment's data
                // still reaches the parser.
                parser.ReassemblePacket(ipPacket, false);
                if (tcpPacket.Finished || tcpPacket.Reset)
                {
                    Close(parser);
                    parsers.Remove(key);
                }
                // ToList takes the idle keys first, because the dictionary cannot be changed while
                // it is enumerated.
                foreach (string idle in parsers.Where(pair => DateTime.Now - pair.Value.LastActivity > IdleTimeout).Select(pair => pair.Key).ToList())
                {
                    Close(parsers[idle]);
                    parsers.Remove(idle);
                }
            }
        }

        /// <summary>
        /// A video that was not reported yet is reported as the parser closes.
        /// </summary>
        private void Close(TcpParser parser)
        {
            // The flag is false while the parser still has a stream in unreported and true
            // otherwise; the entry is dropped afterwards.
            parser.Close(!unreported.ContainsKey(parser));
            unreported.Remove(parser);
        }

        private TcpParser CreateParser()
        {
            TcpParser parser = new TcpParser();
            // Returns null (nothing is written) when there is no address, AutomaticDirectory is
            // empty, or that folder does not exist.
            parser.FlashVideoDetected += (url, contentLength) =>
            {
                string folder = ApplicationSettings.Instance.AutomaticDirectory;
                if (url == null || string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return null;
                string address = TextUtil.JustBefore(url.Replace("http://", string.Empty), "?");
                if (address.EndsWith(".flv", StringComparison.OrdinalIgnoreCase))
                    address = address.Substring(0, address.Length - 4);
                // ".flv" is cut before the name is cut to 100 characters. FormatFileName then
                // turns '/' into '_', so "example.com/v/clip" becomes "example.com_v_clip".
                string name = VD.Core.Common.Utils.FormatFileName(address.Substring(0, Math.Min(address.Length, MAX_NAME_LENGTH)));
                string file = Path.Combine(folder, name + ".flv");
                // Taken names give name(1).flv, name(2).flv and so on.
                for (int i = 1; File.Exists(file); i++)
                    file = Path.Combine(folder, string.Format("{0}({1}).flv", name, i));
                // CreateNew throws if the file appears after the check; FileShare.Read lets others
                // read it while it is written.
                FileStream stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                unreported[parser] = stream;
                return stream;
            };
            // Acts only on a parser with a pending stream. It removes the entry before closing, so
            // a later Close(parser) passes true.
            parser.FlashVideoDownloaded += (url, contentLength) =>
            {
                FileStream stream;
                if (!unreported.TryGetValue(parser, out stream))
                    return;
                unreported.Remove(parser);
                stream.Close();
                VD.Core.ErrorManagement.LogManager.Instance.Add(new LogItem()
                {
                    Type = LogItemType.Information,
                    Description = string.Format("The video {0} is caught into {1}", url, stream.Name),
                    Occurred = DateTime.Now
                });
            };
            return parser;
        }
    }
}
