using System;

namespace VD.Core
{
    /// <summary>
    /// An error whose message is meant for the user.
    /// </summary>
    public class TelmeLinException : Exception
    {
        public TelmeLinException(string message)
            : base(message)
        {
        }

        public TelmeLinException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
