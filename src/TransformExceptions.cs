using System;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Exception types that carry only an optional message. No handling or logic is defined here.
    /// </summary>
    public class InvalidAssignException : Exception
    {
        public InvalidAssignException() : base() { }
        public InvalidAssignException(string message) : base(message) { }
    }

    public class NoTransformException : Exception
    {
        public NoTransformException() : base() { }
        public NoTransformException(string message) : base(message) { }
    }

    public class InvalidTransformException : Exception
    {
        public InvalidTransformException() : base() { }
        public InvalidTransformException(string message) : base(message) { }
    }
}
