using System;
using System.Runtime.Serialization;

namespace Privobex.Consolation
{
    /// <summary>
    /// Exception type to throw to indicate that an error involving command-line arguments to Consolation has occurred.
    /// </summary>
    /// <remarks>
    /// This exception is specifically for command-line argument parsing errors, not for all cases where arguments are invalid.
    /// </remarks>
    [Serializable]
    public sealed class ConsoleArgumentException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleArgumentException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ConsoleArgumentException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// The runtime calls this when deserializing the exception, such as across an AppDomain
        /// boundary; without it deserialization fails. Private suffices because the class is
        /// sealed.
        /// </summary>
        private ConsoleArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
