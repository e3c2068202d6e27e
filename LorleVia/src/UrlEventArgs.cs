using System;

namespace LorleVia
{
    /// <summary>
    /// Arguments des évènements de type Url.
    /// </summary>
    public class UrlEventArgs : EventArgs
    {
        /// <summary>
        /// Url en cours.
        /// </summary>
        public string Url { get; set; }
    }
}
