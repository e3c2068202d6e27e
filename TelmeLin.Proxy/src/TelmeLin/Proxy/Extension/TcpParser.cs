/*
 * Rebuilds the two directions of one TCP connection from captured IPv4 packets and scans the
 * ordered byte stream for HTTP requests and responses that carry video. ReassemblePacket pulls out
 * the TCP payload and passes it to ReassembleTcp. ReassembleTcp assigns the packet to one of two
 * direction slots, trims retransmitted bytes, holds early segments in a per-slot list and passes
 * in-order data to WritePacketData. WritePacketData remembers the last request URL. When a
 * response looks like video, it asks the FlashVideoDetected subscriber for a stream and writes the
 * body into it. OnFlashDownloaded ends that capture, and the output stream, URL and expected
 * length are shared by both directions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using VD.Core;
using System.Diagnostics;
using System.Web;
using NLog;

namespace TelmeLin.Proxy.Extension
{
    public class TcpParser
    {
        /// <summary>
        /// The returned stream receives the response body; when the subscriber returns null, the
        /// body is not written anywhere.
        /// </summary>
        public delegate Stream FlashVideoDetectedEventHandler(string url, long contentLength);
        public delegate void FlashVideoEventHandler(string url, long contentLength);

        public event FlashVideoDetectedEventHandler FlashVideoDetected;
        public event FlashVideoEventHandler FlashVideoDownloaded;
        static Logger logger = LogManager.GetCurrentClassLogger();
        private string[] flvContentTypes = new string[] { 
            "video/x-flv", 
            "application/flash-video", 
            "video/flv", 
            "video/mp4",
            "video/x-m4v",
            "video/3gpp",
            "video/quicktime"                 
        };

        private byte[] flvDataPrefixBytes = new byte[] { 0x46, 0x4C, 0x56, 0x01 };
        //"FLV" + 0x01

        private tcp_frag[] frags = new tcp_frag[2];
        /// <summary>
        /// Next expected sequence number for each direction slot.
        /// </summary>
        private ulong[] seq = new ulong[2];
        /// <summary>
        /// A slot is identified by source address and port, and a port of 0 marks the slot as free.
        /// </summary>
        private long[] src_addr = new long[2];
        private uint[] src_port = new uint[2];
        private uint[] tcp_port = new uint[2];

        /// <summary>
        /// Body bytes written for the current response in each slot, compared against
        /// lastHttpResponseLength to detect the end of the body.
        /// </summary>
        private uint[] bytes_written = new uint[2];
        private string logFilePrefix = string.Format("{0}_{1}", DateTime.Now.Ticks.ToString(), Guid.NewGuid().ToString());
        private Stream data_out_file = null;
        /// <summary>
        /// Set when a packet carried fewer bytes than its sequence length, including a
        /// retransmission whose bytes were all already seen. It is cleared only by
        /// reset_tcp_reassembly.
        /// </summary>
        private bool incomplete_tcp_stream = false;
        /// <summary>
        /// Makes the cleanup in Close(bool) run at most once.
        /// </summary>
        private bool closed = false;
        private string lastHTTPRequestURL;
        /// <summary>
        /// Content-Length of the current response, or 0 when the header is missing or not a valid
        /// unsigned number.
        /// </summary>
        private uint lastHttpResponseLength;
        /// <summary>
        /// True when the last chunk passed to WritePacketData began with an HTTP request or status
        /// line.
        /// </summary>
        private bool httpProtocolStartDetected;
        private int logFileIndex;

        /// <summary>
        /// Starts LastActivity at construction so it has a value before any packet arrives, and
        /// empties both direction slots.
        /// </summary>
        public TcpParser()
        {
            logger.Trace("TcpParser");
            LastActivity = DateTime.Now;
            reset_tcp_reassembly();
        }

        /// <summary>
        /// Refreshed on every ReassembleTcp call.
        /// </summary>
        public DateTime LastActivity { get; set; }

        public bool IncompleteStream
        {
            get
            {
                return incomplete_tcp_stream;
            }
        }

        private void WriteLog(byte[] data, int index)
        {
        }

        /// <summary>
        /// Forced close: no FlashVideoDownloaded event is raised.
        /// </summary>
        public void Close()
        {
            logger.Trace("Close");
            Close(true);
        }

        /// <summary>
        /// When not forced and a capture stream was open, the event is still raised because
        /// data_out_file is closed but not cleared before OnFlashDownloaded. It reports
        /// lastHttpResponseLength, the declared length, not the bytes written, and subscribers get
        /// a stream that is already closed. Exceptions from closing and from subscribers are logged
        /// and swallowed.
        /// </summary>
        public void Close(bool forced)
        {
            logger.Trace(string.Format("Close forced={0}", forced));
            if(!closed)
            {
                if (data_out_file != null)
                {
                    try
                    {
                        data_out_file.Close();
                        data_out_file.Dispose();
                    }
                    catch (Exception ex)
                    {
                        logger.TraceException("Close tcp stream exception", ex);
                    }
                }
                reset_tcp_reassembly();
                closed = true;
                if (!forced)
                {
                    try
                    {
                        OnFlashDownloaded(lastHttpResponseLength);
                    }
                    catch(Exception exc) 
                    { 
                        logger.TraceException("Flash event notification error", exc); 
                    }
                }
            }
        }

        /// <summary>
        /// Finalization always takes the forced path, so it never raises FlashVideoDownloaded.
        /// </summary>
        ~TcpParser()
        {
            logger.Trace("~TcpParser");
            Close();
        }

        /// <summary>
        /// The payload packet is cast straight to TcpPacket, so a non-TCP packet throws
        /// InvalidCastException.
        /// </summary>
        public void ReassemblePacket(PacketDotNet.IPv4Packet ipPacket, bool isTransferCompleted)
        {
            logger.Trace("ReassemblePacket");
            PacketDotNet.TcpPacket tcpPacket = (PacketDotNet.TcpPacket)ipPacket.PayloadPacket;

            // Segments without payload, such as a bare SYN or ACK, are ignored, so a slot's
            // sequence baseline comes from its first data-carrying packet.
            if (tcpPacket.PayloadData == null || tcpPacket.PayloadData.Length == 0)
            {
                if (tcpPacket.PayloadPacket == null)
                    return;
            }
            // A payload that PacketDotNet parsed into a packet of its own is taken as its bytes.
            byte[] payload = tcpPacket.PayloadData ?? tcpPacket.PayloadPacket.Bytes;
            // The sequence length and the captured data length are both the payload length here.
            ReassembleTcp(tcpPacket.SequenceNumber,
              (ulong)payload.Length,
              payload,
              (ulong)payload.Length,              
              tcpPacket.Synchronize,              
              ipPacket.SourceAddress.Address,
              ipPacket.DestinationAddress.Address,
              tcpPacket.SourcePort,
              tcpPacket.DestinationPort,
              isTransferCompleted);
        }

        /// <summary>
        /// Takes the bytes delivered in order for one direction and treats any chunk that begins
        /// with a request or status line as a new HTTP message. A response starts a new capture and
        /// resets the byte count. Bytes after the headers are appended to the active capture stream
        /// until the declared length is reached, the transfer completes or another HTTP message
        /// begins.
        /// </summary>
        private void WritePacketData(int index, byte[] data, bool isTransferCompleted)
        {
            logger.Trace("WritePacketData");
            // An empty chunk writes nothing; it can only finish an active capture, and only when
            // the caller reports the transfer as complete.
            if (data.Length == 0)
            {
                if(data_out_file != null)
                {
                    if (isTransferCompleted)
                    {
                        OnFlashDownloaded(bytes_written[index]);
                    }
                }
                return;
            }

            // ASCII decoding maps each byte to exactly one char, so char offsets in dataString are
            // also byte offsets into data.
            string dataString = Encoding.ASCII.GetString(data);
            string firstString = TextUtil.JustBefore(dataString, "\r\n");
            // Only GET or POST requests whose start line ends in HTTP/1.1 update the request URL,
            // while any HTTP/1.x status line counts as a response.
            bool startwithRequest = (firstString.StartsWith("GET") || firstString.StartsWith("POST")) && firstString.EndsWith("HTTP/1.1");
            bool startwithResponse = firstString.StartsWith("HTTP/1.");            
            
            

            if (httpProtocolStartDetected) // previous data was flash video
            {
                if (startwithRequest || startwithResponse)
                {
                    OnFlashDownloaded(bytes_written[index]);                    
                }                
            }
            // An offset of 0 means the whole chunk is body, as for any chunk that is not the start
            // of an HTTP message.
            int dataOffset = 0;
            httpProtocolStartDetected = startwithRequest || startwithResponse;
            
            if (httpProtocolStartDetected)
            {                
                string headers = TextUtil.JustBefore(dataString, "\r\n\r\n");
                string responseContentType = TextUtil.JustAfter(headers, "Content-Type: ", "\r\n");                
                if (responseContentType != null && responseContentType.Contains(";"))
                {
                    responseContentType = TextUtil.JustBefore(responseContentType, ";");
                }
                string responseContentLength = TextUtil.JustAfter(headers, "Content-Length: ", "\r\n");            
                // When the blank line falls inside the chunk, the body starts after the headers
                // plus the 4-byte CRLF CRLF. For example, 120 header chars in a 500-char chunk
                // give an offset of 124. If the headers fill the whole chunk, the offset equals
                // the chunk length and nothing is written.
                dataOffset = headers.Length > 0 && headers.Length < dataString.Length ? headers.Length + 4 : headers.Length;

                if (startwithRequest)
                {
                    if (firstString.StartsWith("GET"))
                    {
                        lastHTTPRequestURL = TextUtil.JustAfter(firstString, "GET ", " ");
                    }
                    else if (firstString.StartsWith("POST"))
                    {
                        lastHTTPRequestURL = TextUtil.JustAfter(firstString, "POST ", " ");
                    }
                    lastHTTPRequestURL = "http://" + TextUtil.JustAfter(headers, "Host: ", "\r\n") + lastHTTPRequestURL;
                }
                else if (startwithResponse)
                {
                    // A new response ends the previous video: its stream is no longer written.
                    if (data_out_file != null)
                        OnFlashDownloaded(bytes_written[index]);
                    // The byte count restarts for every response, even one that is not captured.
                    bytes_written[index] = 0;
                    // Video is detected by an exact, case-sensitive match of the media type
                    // against flvContentTypes, with any parameters after ';' removed. A body that
                    // starts with the FLV signature also counts.
                    bool isFlashVideo = flvContentTypes.Contains(responseContentType) || IsFLVDataStream(data, dataOffset);
                    
                    UInt32.TryParse(responseContentLength, out lastHttpResponseLength);
                    if (isFlashVideo && FlashVideoDetected != null)
                    {
                        // The subscriber chooses whether to capture; the URL passed is the one
                        // from the most recent request seen in either direction.
                        data_out_file = FlashVideoDetected(lastHTTPRequestURL, lastHttpResponseLength);
                    }
                }
            }
            if(data_out_file != null)
            {                
                data_out_file.Write(data, dataOffset, data.Length - dataOffset);
                bytes_written[index] += (uint)(data.Length - dataOffset);
                // With Content-Length 1000, chunks of 600 and 400 body bytes reach 1000 and end
                // the capture. With no Content-Length, the expected length is 0, so the capture
                // ends only on transfer completion or at the next HTTP message.
                if (bytes_written[index] == lastHttpResponseLength || isTransferCompleted)
                {
                    OnFlashDownloaded(bytes_written[index]);
                }                               
            }
        }

        private bool IsFLVDataStream(byte[] data, int dataOffset)
        {            
	        // The length check comes first, so a short chunk returns false and is never indexed
	        // past its end.
	        return data.Length >= dataOffset + flvDataPrefixBytes.Length &&        
            data[dataOffset] == flvDataPrefixBytes[0] &&
	        data[dataOffset+1] == flvDataPrefixBytes[1] &&
	        data[dataOffset+2] == flvDataPrefixBytes[2] &&
	        data[dataOffset+3] == flvDataPrefixBytes[3];
        }

        /// <summary>
        /// Raises FlashVideoDownloaded only while a capture stream is set. In every case it drops
        /// the stream reference without closing it here and clears the response state, so later
        /// chunks are not written to it.
        /// </summary>
        private void OnFlashDownloaded(uint contentLength)
        {
            logger.Trace("OnFlashDownloaded");
            if (FlashVideoDownloaded != null && data_out_file != null)
            {
                FlashVideoDownloaded(lastHTTPRequestURL, contentLength);
            }
            data_out_file = null;
            httpProtocolStartDetected = false;
            lastHttpResponseLength = 0;
            logFileIndex++;
        }

        /// <summary>
        /// Routes one segment into its direction slot and delivers data to WritePacketData strictly
        /// in sequence order. The first segment of a slot is accepted as is and sets the baseline.
        /// A later segment that partly overlaps the expected position is trimmed to its new bytes.
        /// A segment that fits exactly is written, and then buffered fragments are drained. A
        /// segment ahead of the expected position is buffered, and one wholly before it is dropped.
        /// </summary>
        private void ReassembleTcp(ulong sequence,
                     ulong length,
                     byte[] data,
                     ulong data_length,
                     bool synflag,
                     long net_src,
                     long net_dst,
                     uint srcport,
                     uint dstport,
                     bool isTransferCompleted)
        {
            logger.Trace("ReassembleTcp");
            bool first = false;

            LastActivity = DateTime.Now;

            // First, find this frame's stream
            int index = -1;
            // The last slot with a matching source address and port wins. Each direction of the
            // connection gets its own slot.
            for (int i = 0; i < 2; i++)
            {
                if (src_addr[i] == net_src &&
                   src_port[i] == srcport)
                {
                    index = i;
                }
            }
            if (index == -1)
            {
                // Claims the first free slot for a new source endpoint; a third distinct endpoint
                // finds no slot and throws.
                for (int i = 0; i < 2 && !first; i++)
                    if (src_port[i] == 0)
                    {
                        src_addr[i] = net_src;
                        src_port[i] = srcport;
                        index = i;
                        first = true;
                    }
            }

            if (index == -1)
                throw new Exception("ERROR in reassemble_tcp: Too many addresses!");

            // Short data, not all bytes are included
            if (data_length < length)
                incomplete_tcp_stream = true;

            // If this is the first frame of a stream, it will be our first
            // candidate to be accepted.
            if (first == true)
            {
                // Segment seq 1000 with 500 bytes makes the slot expect 1500; a SYN adds one more
                // because SYN takes one sequence number.
                seq[index] = sequence + length;
                if (synflag == true)
                    seq[index]++;

                if (data != null)
                {
                    // Write it out.
                    WritePacketData(index, data, isTransferCompleted);
                }
                return;
            }

            // If this sequence number is before the first expected frame,
            // and doesn't overlap the expected frame, it is a retransmission
            // of something we've already seen.  Better just drop it.
            if (sequence < seq[index])
            {
                // Expecting 1500 with segment seq 1200 and 500 bytes gives end 1700 and subt 300.
                // The last 200 bytes are kept and the segment is treated as seq 1500, length 200.
                // When end is not past 1500, nothing changes here and the segment is dropped
                // below.
                ulong end = sequence + length;
                if (end > seq[index])
                {
                    ulong subt = seq[index] - sequence;
                    if (data_length <= subt)
                    {
                        // When every captured byte is already covered, no data is written, but the
                        // sequence still advances by the remaining length.
                        data = null;
                        data_length = 0;
                        incomplete_tcp_stream = true;
                    }
                    else
                    {
                        data_length -= subt;

                        byte[] data2 = new byte[data_length];
                        for (ulong i = 0; i < data_length; i++)
                        {
                            data2[i] = data[i + subt];
                        }
                        data = data2;
                    }
                    sequence = seq[index];
                    length = end - seq[index];
                }
            }

            // If this was the sequence number we were expecting, adjust the
            // next expected sequence number, and write the frame.
            if (sequence == seq[index])
            {
                seq[index] += length;
                if (synflag == true)
                    seq[index]++;

                if (data != null)
                {
                    // Write it out and then check if any buffered fragments
                    // are now ready to be written.
                    WritePacketData(index, data, isTransferCompleted);
                }

                // Each successful check_fragments call may make another buffered fragment fit, so
                // it repeats until none matches.
                while (check_fragments(index, isTransferCompleted))
                    ;
            }
            // If this sequence number is later than the first expected frame,
            // buffer it for now.
            else
            {
                // Only segments with data that start beyond the expected position are kept. They
                // are pushed onto the head of the slot's list, unsorted, and duplicates are not
                // merged.
                if (data_length > 0 && sequence > seq[index])
                {
                    tcp_frag new_frag = new tcp_frag();

                    new_frag.data = data;
                    new_frag.seq = sequence;
                    new_frag.len = length;
                    new_frag.data_len = data_length;
                    if (frags[index] != null)
                    {
                        new_frag.next = frags[index];
                    }
                    else { new_frag.next = null; }
                    frags[index] = new_frag;
                }
            }
        }

        /// <summary>
        /// Looks for a buffered fragment that starts exactly at the expected sequence number. It
        /// writes that fragment, advances the expected number by its length, unlinks it and returns
        /// true. For example, expecting 1500 with fragments at 2000 (length 300) and 1500 (length
        /// 500), the first call writes 1500, the second writes 2000 and the third returns false.
        /// </summary>
        private bool check_fragments(int index, bool isTransferCompleted)
        {
            logger.Trace("check_fragments");
            tcp_frag prior = null, current;
            for (current = frags[index]; current != null; current = current.next)
            {
                if (current.seq == seq[index])
                {
                    if (current.data != null)
                    {
                        WritePacketData(index, current.data, isTransferCompleted);
                    }
                    seq[index] += current.len;
                    if (prior != null)
                    {
                        prior.next = current.next;
                    }
                    else
                    {
                        frags[index] = current.next;
                    }
                    current.data = null;
                    current = null;
                    return true;
                }
                prior = current;
            }
            return false;
        }

        /// <summary>
        /// Empties both direction slots, their counters and fragment lists. The capture stream, the
        /// last request URL and the response length are left untouched.
        /// </summary>
        private void reset_tcp_reassembly()
        {
            logger.Trace("reset_tcp_reassembly");
            incomplete_tcp_stream = false;
            for (int i = 0; i < 2; i++)
            {
                seq[i] = 0;
                src_addr[i] = 0;
                src_port[i] = 0;
                tcp_port[i] = 0;

                bytes_written[i] = 0;

                tcp_frag current, next;

                current = frags[i];
                while (current != null)
                {
                    next = current.next;
                    current.data = null;
                    current = null;
                    current = next;
                }
                frags[i] = null;
            }
        }
    }

    /// <summary>
    /// One buffered out-of-order segment, linked to the previously buffered one so the newest is
    /// first.
    /// </summary>
    class tcp_frag
    {
        public ulong seq;
        public ulong len;      // Length in sequence space
        public ulong data_len; // Actual length of data
        public byte[] data;
        public tcp_frag next;
    }
}
