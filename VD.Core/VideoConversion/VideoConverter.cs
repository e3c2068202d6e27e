/*
 * Runs ffmpeg as a child process. Convert copies the file as it is when the profile names no
 * codec, and otherwise converts it. Join writes the sources into a concat list and joins them,
 * copying the streams when the profile names no codec. Codec options come from CodecArguments. Run
 * waits for ffmpeg, kills it on cancellation and turns a failed exit into an exception that holds
 * its error lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NLog;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// Converts and joins videos with ffmpeg, found beside the program or on the PATH.
    /// </summary>
    public static class VideoConverter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private static string FFmpegPath
        {
            get
            {
                // A copy beside the program wins, ffmpeg.exe first. Otherwise the bare name is
                // left to the system's PATH search, and a missing ffmpeg makes Process.Start
                // throw.
                foreach (string name in new string[] { "ffmpeg.exe", "ffmpeg" })
                {
                    string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                    if (File.Exists(beside))
                        return beside;
                }
                return "ffmpeg";
            }
        }

        /// <summary>
        /// Writes the source into the target per the profile; a profile that names no codec copies
        /// the source as it is.
        /// </summary>
        public static void Convert(string source, string target, VideoConversionProfile profile, CancellationToken token)
        {
            logger.Trace(string.Format("Convert source={0} target={1}", source, target));
            if (profile == null || !profile.NeedsConversion)
            {
                File.Copy(source, target, true);
                return;
            }
            Run(string.Format("-y -i \"{0}\" {1} \"{2}\"", source, CodecArguments(profile), target), token);
        }

        /// <summary>
        /// Joins the sources, one after the other, into the target per the profile.
        /// </summary>
        public static void Join(IList<string> sources, string target, VideoConversionProfile profile, CancellationToken token)
        {
            logger.Trace(string.Format("Join target={0}", target));
            string list = Path.GetTempFileName();
            try
            {
                // Each line reads file '<full path>'. A quote inside a path becomes '\'' (close,
                // escaped quote, reopen), and -safe 0 below lets the demuxer take absolute paths.
                File.WriteAllLines(list, sources.Select(source => "file '" + Path.GetFullPath(source).Replace("'", "'\\''") + "'").ToArray());
                string codecs = profile != null && profile.NeedsConversion ? CodecArguments(profile) : "-c copy";
                Run(string.Format("-y -f concat -safe 0 -i \"{0}\" {1} \"{2}\"", list, codecs, target), token);
            }
            finally
            {
                // The list is deleted even when ffmpeg fails or is cancelled.
                File.Delete(list);
            }
        }

        /// <summary>
        /// Each option is added only when it is set, each with its own leading space. The PC
        /// template gives -c:v mpeg4 -b:v 1200k -s 640x480 -c:a libmp3lame -b:a 128k; the size is
        /// added only when both width and height are set.
        /// </summary>
        private static string CodecArguments(VideoConversionProfile profile)
        {
            StringBuilder args = new StringBuilder();
            if (!string.IsNullOrEmpty(profile.VideoCodec))
                args.AppendFormat(" -c:v {0}", profile.VideoCodec);
            if (profile.VideoBitrate > 0)
                args.AppendFormat(" -b:v {0}k", profile.VideoBitrate);
            if (profile.Width > 0 && profile.Height > 0)
                args.AppendFormat(" -s {0}x{1}", profile.Width, profile.Height);
            if (!string.IsNullOrEmpty(profile.AudioCodec))
                args.AppendFormat(" -c:a {0}", profile.AudioCodec);
            if (profile.AudioBitrate > 0)
                args.AppendFormat(" -b:a {0}k", profile.AudioBitrate);
            // A volume of 150 gives -af volume=1.5; the invariant culture keeps a decimal point
            // whatever the system's locale.
            if (profile.VolumeLevel != 100)
                args.AppendFormat(" -af volume={0}", (profile.VolumeLevel / 100.0).ToString(CultureInfo.InvariantCulture));
            return args.ToString();
        }

        private static void Run(string arguments, CancellationToken token)
        {
            logger.Trace(string.Format("Run ffmpeg {0}", arguments));
            ProcessStartInfo info = new ProcessStartInfo(FFmpegPath, "-hide_banner -loglevel error " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(info))
            {
                StringBuilder errors = new StringBuilder();
                // With -loglevel error only error lines arrive here; the lock guards errors
                // against the thread that reads the pipe.
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                process.OutputDataReceived += (s, e) => { };
                // Both pipes are read asynchronously so ffmpeg cannot stall on a full pipe;
                // standard output is discarded.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // Cancelling kills ffmpeg, at once if the token is already cancelled, and an
                // InvalidOperationException from a process that has already ended is ignored. The
                // parameterless WaitForExit also waits for the redirected output to end, so errors
                // is complete afterwards.
                using (token.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
                    process.WaitForExit();
                // A cancelled run throws OperationCanceledException before its exit code is looked
                // at.
                token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0)
                    throw new TelmeLinException("The conversion failed: " + errors.ToString().Trim());
            }
        }
    }
}
