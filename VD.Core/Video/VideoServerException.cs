using System;

namespace VD.Core.Video
{
    /// <summary>
    /// The site refuses the video; the message is the site's reason.
    /// </summary>
    public class VideoServerException : Exception
    {
        public VideoServerException(string message)
            : base(message)
        {
        }
    }
}
