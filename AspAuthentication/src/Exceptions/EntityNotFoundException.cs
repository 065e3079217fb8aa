/*
 * An exception that forwards a message, and optionally an inner exception, unchanged to the base
 * Exception constructors.
 */
using System;

namespace AspAuthentication.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(string message) : base(message)
        {
        }

        public EntityNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
