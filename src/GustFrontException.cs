using System;

namespace GustFront {
    /// <summary>An exception indicating some problem has occurred in GustFront.</summary>
    public class GustFrontException : Exception {
        /// <summary>Creates an exception with no message.</summary>
        public GustFrontException() { }

        /// <summary>Creates an exception with the given message.</summary>
        /// <param name="message">The exception message</param>
        public GustFrontException(string message) : base(message) { }

        /// <summary>
        /// Creates an exception with the given message and a pointer to
        /// an inner exception.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="innerException">An inner (accessible) exception</param>
        public GustFrontException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
