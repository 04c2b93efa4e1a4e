/*
 * The foundation's exception type, built empty, with a message, or with a message and an inner
 * exception.
 */
using System;

namespace LandeRen.Foundation.Common
{
    public class FoundationException : Exception
    {
        public FoundationException() { }

        public FoundationException(string message) : base(message) { }

        public FoundationException(string message, Exception inner) : base(message, inner) { }
    }
}
