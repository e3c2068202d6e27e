namespace LorleVia
{
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    using WPFLocalization;

    /// <summary>
    /// The volume tool tip.
    /// </summary>
    public class VolumeToolTip : Slider
    {
        /// <summary>
        /// The _auto tool tip.
        /// </summary>
        private ToolTip _autoToolTip;

        /// <summary>
        /// The on thumb drag started.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            base.OnThumbDragStarted(e);
            this.FormatAutoToolTipContent();
        }

        /// <summary>
        /// The on thumb drag delta.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnThumbDragDelta(DragDeltaEventArgs e)
        {
            base.OnThumbDragDelta(e);
            this.FormatAutoToolTipContent();
        }

        /// <summary>
        /// The format auto tool tip content.
        /// </summary>
        private void FormatAutoToolTipContent()
        {
            // NormalValue must be non-zero for the percentage below; at exactly the normal level a
            // localized label is shown instead of "0%".
            if (this.Value == this.NormalValue)
            {
                this.AutoToolTip.Content = LocExtension.GetString("NormalVolumeLevel");
                return;
            }

            if (this.Value > this.NormalValue)
            {
                // The change is expressed relative to NormalValue, for example Value 150 with
                // NormalValue 100 shows "+50%"; lower values already carry their own minus sign.
                // The percentage is rounded to the slider's AutoToolTipPrecision.
                this.AutoToolTip.Content = string.Format("+{0}%", System.Math.Round((this.Value - this.NormalValue) * 100 / this.NormalValue, this.AutoToolTipPrecision));
            }
            else
            {
                this.AutoToolTip.Content = string.Format("{0}%", System.Math.Round((this.Value - this.NormalValue) * 100 / this.NormalValue, this.AutoToolTipPrecision));
            }
        }

        /// <summary>
        /// Gets or sets the auto tool tip.
        /// </summary>
        private ToolTip AutoToolTip
        {
            get
            {
                if (this._autoToolTip == null)
                {
                    // Slider keeps its thumb tooltip in a private field, so it is read by
                    // reflection and cached. Slider creates it when a drag starts, as long as
                    // AutoToolTipPlacement is set.
                    FieldInfo fieldInfo = typeof(Slider).GetField("_autoToolTip", BindingFlags.Instance | BindingFlags.NonPublic);
                    this._autoToolTip = fieldInfo.GetValue(this) as ToolTip;
                }

                return this._autoToolTip;
            }

            set
            {
                this._autoToolTip = value;
            }
        }

        /// <summary>
        /// Gets or sets the normal value.
        /// </summary>
        public int NormalValue { get; set; }
    }
}
