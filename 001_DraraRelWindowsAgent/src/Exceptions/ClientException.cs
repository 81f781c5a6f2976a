/*
 * Exception type with no members of its own; its three constructors forward an optional message
 * and inner exception to System.Exception.
 */
using System;

namespace DraraRel.WindowsAgent.Exceptions
{
    public class ClientException : Exception
    {
        public ClientException() { }

        public ClientException(string message)
            : base(message)
        { }

        public ClientException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
