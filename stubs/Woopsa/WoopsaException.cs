// Stand-in for the Woopsa library: the exceptions of the protocol (server errors and their
// client-side form).
using System;

namespace Woopsa
{
    /// <summary>
    /// A Woopsa error. On the client it carries the message and the error type name that the
    /// server sent in its error answer.
    /// </summary>
    public class WoopsaException : Exception
    {
        public WoopsaException(string message)
            : base(message)
        {
        }

        public WoopsaException(string message, string errorType)
            : base(message)
        {
            ErrorType = errorType;
        }

        /// <summary>
        /// The "Type" field of the server's error answer (the server-side exception type name);
        /// null when the exception was raised locally.
        /// </summary>
        public string ErrorType { get; }
    }

    /// <summary>
    /// No property, method or item at the requested path (HTTP 404).
    /// </summary>
    public class WoopsaNotFoundException : WoopsaException
    {
        public WoopsaNotFoundException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// A request the element cannot serve: a write to a read-only property, a missing or invalid
    /// argument (HTTP 400).
    /// </summary>
    public class WoopsaInvalidOperationException : WoopsaException
    {
        public WoopsaInvalidOperationException(string message)
            : base(message)
        {
        }
    }
}
