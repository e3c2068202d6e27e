/*
 * Builds the conversion options panel for one target device and turns it into a
 * VideoConversionProfile. The constructor asks DevicePresets for the device's preset: with one it
 * shows a single summary line, without one it shows seven text boxes for a custom profile.
 * IsValid, ConversionProfile and SetUI each ask for the same preset again, so a preset device
 * yields the preset and never reads the boxes. The subclasses only override TargetDevice, which
 * the base constructor already reads.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VD.Core.VideoConversion
{
    /// <summary>
    /// The conversion options of a target device in the settings window. This base control is the
    /// Undefined device: it edits a custom profile (format, codecs, bitrates, size). A device's
    /// control shows its preset of DevicePresets.
    /// </summary>
    public class ConverterOptions : UserControl
    {
        /// <summary>
        /// The seven fields of a custom profile; when the device has a preset they are never added
        /// to the panel, and no member reads them.
        /// </summary>
        private readonly TextBox format = new TextBox(), videoCodec = new TextBox(), videoBitrate = new TextBox(),
            audioCodec = new TextBox(), audioBitrate = new TextBox(), width = new TextBox(), height = new TextBox();

        public ConverterOptions()
        {
            StackPanel panel = new StackPanel();
            // TargetDevice is virtual, so a subclass's override already answers here inside the
            // base constructor; this works because each override returns a constant and needs no
            // subclass state.
            VideoConversionProfile preset = DevicePresets.Get(TargetDevice);
            if (preset != null)
            {
                // Example: a preset named P with mp4, codec h264 at 800, aac at 128 and 320x240
                // reads "P: mp4, h264 800 kbit/s, aac 128 kbit/s, 320x240".
                panel.Children.Add(new TextBlock()
                {
                    Text = string.Format("{0}: {1}, {2} {3} kbit/s, {4} {5} kbit/s, {6}x{7}", preset.Name, preset.FileFormat, preset.VideoCodec,
                        preset.VideoBitrate, preset.AudioCodec, preset.AudioBitrate, preset.Width, preset.Height),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else
            {
                AddField(panel, "Format (file extension):", format);
                AddField(panel, "Video codec:", videoCodec);
                AddField(panel, "Video bitrate (kbit/s):", videoBitrate);
                AddField(panel, "Audio codec:", audioCodec);
                AddField(panel, "Audio bitrate (kbit/s):", audioBitrate);
                AddField(panel, "Width:", width);
                AddField(panel, "Height:", height);
            }
            Content = panel;
        }

        private static void AddField(StackPanel panel, string label, TextBox box)
        {
            panel.Children.Add(new TextBlock() { Text = label });
            panel.Children.Add(box);
        }

        public virtual VideoConversionProfile.TargetDevices TargetDevice
        {
            get { return VideoConversionProfile.TargetDevices.Undefined; }
        }

        /// <summary>
        /// True when the options make a profile: a format, and numbers where numbers go.
        /// </summary>
        public bool IsValid
        {
            get
            {
                int number;
                // A preset device is always valid. Otherwise the format must be non-blank, and
                // each numeric box must be blank or parse as an int; a blank box passes and later
                // becomes 0 through Number. Codec boxes are not checked. Example: width "640" with
                // height "" passes, while width "64x" fails.
                return DevicePresets.Get(TargetDevice) != null || (!string.IsNullOrEmpty(format.Text.Trim())
                    && Array.TrueForAll(new TextBox[] { videoBitrate, audioBitrate, width, height }, box => box.Text.Trim().Length == 0 || int.TryParse(box.Text, out number)));
            }
        }

        /// <summary>
        /// Blank or non-numeric text gives 0, so ConversionProfile does not throw on bad numbers
        /// even when IsValid was not asked first.
        /// </summary>
        private static int Number(TextBox box)
        {
            int number;
            return int.TryParse(box.Text, out number) ? number : 0;
        }

        /// <summary>
        /// The profile of these options, with that name.
        /// </summary>
        public VideoConversionProfile ConversionProfile(string name)
        {
            // With a preset, the object DevicePresets.Get returns is used as it is and only its
            // Name is set below; the initializer after ?? runs only when there is no preset.
            VideoConversionProfile profile = DevicePresets.Get(TargetDevice) ?? new VideoConversionProfile()
            {
                TargetDevice = TargetDevice,
                FileFormat = format.Text.Trim(),
                VideoCodec = videoCodec.Text.Trim(),
                VideoBitrate = Number(videoBitrate),
                AudioCodec = audioCodec.Text.Trim(),
                AudioBitrate = Number(audioBitrate),
                Width = Number(width),
                Height = Number(height)
            };
            profile.Name = name;
            return profile;
        }

        /// <summary>
        /// Shows the profile's options; null keeps what is shown.
        /// </summary>
        public void SetUI(VideoConversionProfile profile)
        {
            // A preset device has no boxes to fill, so it keeps its summary; numbers are written
            // with ToString, so a 0 shows as "0" rather than blank.
            if (profile == null || DevicePresets.Get(TargetDevice) != null)
                return;
            format.Text = profile.FileFormat;
            videoCodec.Text = profile.VideoCodec;
            videoBitrate.Text = profile.VideoBitrate.ToString();
            audioCodec.Text = profile.AudioCodec;
            audioBitrate.Text = profile.AudioBitrate.ToString();
            width.Text = profile.Width.ToString();
            height.Text = profile.Height.ToString();
        }
    }

    /// <summary>
    /// Each subclass below differs only in the device it returns; whether it gets the summary or
    /// the boxes is decided by DevicePresets.
    /// </summary>
    public class ConverterOptionsPC : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.PC; } }
    }

    public class ConverterOptionsTV : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.TV; } }
    }

    public class ConverterOptions3GP : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.Phone3GP; } }
    }

    public class ConverterOptionsNokia : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.Nokia; } }
    }

    public class ConverterOptionsIPod : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.IPod; } }
    }

    public class ConverterOptionsIPad : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.IPad; } }
    }

    public class ConverterOptionsPSP : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.PSP; } }
    }

    public class ConverterOptionsWii : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.Wii; } }
    }

    public class ConverterOptionsZune : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.Zune; } }
    }

    public class ConverterOptionsXBox360 : ConverterOptions
    {
        public override VideoConversionProfile.TargetDevices TargetDevice { get { return VideoConversionProfile.TargetDevices.XBox360; } }
    }
}
