using System;

namespace FendaRio.lib
{
    /// <summary>
    /// An exception that is thrown when a required capability is mising
    /// </summary>
    public class MissingCapabilityException : Exception
    {
        /// <summary>
        /// Thrown by the Payment constructor when the app manifest lacks the user identity
        /// capability.
        /// </summary>
        public MissingCapabilityException()
        {
        }

        public MissingCapabilityException(string message)
            : base(message)
        {
        }
    }
}
