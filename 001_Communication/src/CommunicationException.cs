/*
 * The base exception of the communication layer, raised for unmapped classes and exception
 * replies; its three constructors pass straight to Exception.
 */
using System;

namespace Communication
{
    public class CommunicationException : Exception
    {
        public CommunicationException()
            : base()
        {
        }

        public CommunicationException(string message)
            : base(message)
        {
        }

        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
