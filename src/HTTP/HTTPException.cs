/*
 * Exception type for the raw HTTP client; Request throws it with the socket error code name when a
 * connection fails.
 */
using System;
using System.Runtime.Serialization;

namespace Launchie.HTTP
{
    public class HTTPException : Exception, ISerializable
    {
        public HTTPException() : base() { }
        public HTTPException(string message) : base(message) { }
        public HTTPException(string message, Exception innerException) : base(message, innerException) { }

        protected HTTPException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
