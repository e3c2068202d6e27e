using System;

namespace VD.Core
{
    /// <summary>
    /// How a downloaded video is turned into its result file. A profile that names no codec keeps
    /// the video as it was downloaded.
    /// </summary>
    public class VideoConversionProfile
    {
        /// <summary>
        /// The devices that the settings window has a converter control for, named as the
        /// controls are registered.
        /// </summary>
        public enum TargetDevices
        {
            Undefined,
            PC,
            TV,
            Phone3GP,
            Nokia,
            IPod,
            IPad,
            PSP,
            Wii,
            Zune,
            XBox360
        }

        public VideoConversionProfile()
        {
            VolumeLevel = 100;
            PreferedQuality = 1;
        }

        public string Name { get; set; }

        public string Identity { get; set; }

        public TargetDevices TargetDevice { get; set; }

        /// <summary>
        /// The folder where the results of this profile go by default.
        /// </summary>
        public string FileLocation { get; set; }

        /// <summary>
        /// The result's format, which is also its file extension (without the dot).
        /// </summary>
        public string FileFormat { get; set; }

        /// <summary>
        /// 0 low, 1 medium, 2 high: which of the site's streams is downloaded.
        /// </summary>
        public int PreferedQuality { get; set; }

        /// <summary>
        /// The sound's volume in percent; 100 keeps it as it is.
        /// </summary>
        public int VolumeLevel { get; set; }

        /// <summary>
        /// ffmpeg's name of the video encoder.
        /// </summary>
        public string VideoCodec { get; set; }

        /// <summary>
        /// ffmpeg's name of the audio encoder.
        /// </summary>
        public string AudioCodec { get; set; }

        /// <summary>
        /// Kilobits per second; 0 leaves the encoder's default.
        /// </summary>
        public int VideoBitrate { get; set; }

        /// <summary>
        /// Kilobits per second; 0 leaves the encoder's default.
        /// </summary>
        public int AudioBitrate { get; set; }

        /// <summary>
        /// The picture's size in pixels; 0 keeps the video's own.
        /// </summary>
        public int Width { get; set; }

        public int Height { get; set; }

        public DateTime CreationDate { get; set; }

        /// <summary>
        /// True when the profile converts; else the video is kept as it was downloaded.
        /// </summary>
        public bool NeedsConversion
        {
            get { return !string.IsNullOrEmpty(VideoCodec) || !string.IsNullOrEmpty(AudioCodec); }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
