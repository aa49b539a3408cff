/*
 * Defines the exceptions raised by modification: an abstract base with message and inner-exception
 * constructors, and concrete kinds for aborted, bad, unsupported and non-fatal not-implemented
 * edits. UnsupportedEditException derives from AbortedEditException, so a handler catching aborted
 * edits also catches unsupported ones, and ModificationException catches them all.
 */
using System;

namespace AlreTro.Modification
{
    public abstract class ModificationException : Exception
    {
        protected ModificationException(string message) : base(message)
        {
        }
        protected ModificationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class AbortedEditException : ModificationException
    {
        public AbortedEditException(string message) : base(message)
        {
        }
        public AbortedEditException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class BadEditException : ModificationException
    {
        public BadEditException(string message) : base(message)
        {
        }
        public BadEditException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
    
    public class UnsupportedEditException : AbortedEditException
    {
        public UnsupportedEditException(string message) : base(message)
        {
        }
        public UnsupportedEditException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// This one derives straight from the base rather than from AbortedEditException, so an
    /// aborted-edit handler does not catch it.
    /// </summary>
    public class NonFatalNotImplementedEditException : ModificationException
    {
        public NonFatalNotImplementedEditException(string message) : base(message)
        {
        }
        public NonFatalNotImplementedEditException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
