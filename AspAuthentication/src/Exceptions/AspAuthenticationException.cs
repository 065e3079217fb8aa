/*
 * Library-specific exception type that only forwards a message, and optionally an inner exception,
 * to the base Exception constructors.
 */
using System;

namespace AspAuthentication.Exceptions
{
    public class AspAuthenticationException : Exception
    {
        public AspAuthenticationException(string message)
            : base(message)
        {
        }

        public AspAuthenticationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
