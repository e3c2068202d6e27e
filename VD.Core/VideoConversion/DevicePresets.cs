/*
 * Keeps one template profile per device and hands out copies of it. Get copies a template into a
 * new profile with a fresh GUID Identity, the device as TargetDevice and the current time. Devices
 * lists the devices that have a template. ConversionProfileManager uses both to add device
 * profiles.
 */
using System;
using System.Collections.Generic;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// The conversion that suits each device; the device profiles and the settings window's device
    /// controls are made from it.
    /// </summary>
    public static class DevicePresets
    {
        /// <summary>
        /// The templates themselves are never returned, so changing a profile that Get hands out
        /// leaves them as they are. Undefined has no entry.
        /// </summary>
        private static readonly Dictionary<VideoConversionProfile.TargetDevices, VideoConversionProfile> presets = new Dictionary<VideoConversionProfile.TargetDevices, VideoConversionProfile>()
        {
            { VideoConversionProfile.TargetDevices.PC, Preset("PC (AVI)", "avi", "mpeg4", 1200, "libmp3lame", 128, 640, 480) },
            { VideoConversionProfile.TargetDevices.TV, Preset("TV (MPEG-2)", "mpg", "mpeg2video", 4000, "mp2", 192, 720, 576) },
            { VideoConversionProfile.TargetDevices.Phone3GP, Preset("Mobile phone (3GP)", "3gp", "h263", 128, "aac", 32, 176, 144) },
            { VideoConversionProfile.TargetDevices.Nokia, Preset("Nokia (MP4)", "mp4", "mpeg4", 384, "aac", 96, 320, 240) },
            { VideoConversionProfile.TargetDevices.IPod, Preset("iPod (MP4)", "mp4", "libx264", 768, "aac", 128, 320, 240) },
            { VideoConversionProfile.TargetDevices.IPad, Preset("iPad (MP4)", "mp4", "libx264", 1500, "aac", 160, 1024, 768) },
            { VideoConversionProfile.TargetDevices.PSP, Preset("PSP (MP4)", "mp4", "libx264", 768, "aac", 128, 480, 272) },
            { VideoConversionProfile.TargetDevices.Wii, Preset("Wii (AVI)", "avi", "mjpeg", 2000, "pcm_s16le", 0, 640, 480) },
            { VideoConversionProfile.TargetDevices.Zune, Preset("Zune (WMV)", "wmv", "wmv2", 800, "wmav2", 128, 320, 240) },
            { VideoConversionProfile.TargetDevices.XBox360, Preset("XBox 360 (WMV)", "wmv", "wmv2", 2500, "wmav2", 192, 1280, 720) },
        };

        /// <summary>
        /// The arguments are, in order: name, format, video codec, video kbit/s, audio codec, audio
        /// kbit/s, width and height. The Wii template's audio bitrate of 0 leaves pcm_s16le without
        /// a -b:a option. Identity and TargetDevice stay unset, and Get fills them in.
        /// </summary>
        private static VideoConversionProfile Preset(string name, string format, string videoCodec, int videoBitrate, string audioCodec, int audioBitrate, int width, int height)
        {
            return new VideoConversionProfile()
            {
                Name = name,
                FileFormat = format,
                VideoCodec = videoCodec,
                VideoBitrate = videoBitrate,
                AudioCodec = audioCodec,
                AudioBitrate = audioBitrate,
                Width = width,
                Height = height
            };
        }

        /// <summary>
        /// A new profile for the device, or null for a device without a preset.
        /// </summary>
        public static VideoConversionProfile Get(VideoConversionProfile.TargetDevices device)
        {
            VideoConversionProfile preset;
            // A device without a template, such as Undefined, gives null.
            if (!presets.TryGetValue(device, out preset))
                return null;
            // VolumeLevel, PreferedQuality and FileLocation are not copied. The new profile gets
            // the constructor's 100 and 1 and no folder, as the templates do.
            return new VideoConversionProfile()
            {
                Name = preset.Name,
                Identity = Guid.NewGuid().ToString(),
                TargetDevice = device,
                FileFormat = preset.FileFormat,
                VideoCodec = preset.VideoCodec,
                VideoBitrate = preset.VideoBitrate,
                AudioCodec = preset.AudioCodec,
                AudioBitrate = preset.AudioBitrate,
                Width = preset.Width,
                Height = preset.Height,
                CreationDate = DateTime.Now
            };
        }

        public static IEnumerable<VideoConversionProfile.TargetDevices> Devices
        {
            // These are the template keys, so Get returns a profile for each device listed.
            get { return presets.Keys; }
        }
    }
}
