/*
 * Exception type derived directly from System.Exception; each constructor forwards message and
 * inner exception to the matching Exception constructor.
 */
using System;

namespace Galmevo.EVLibrary
{
    public class EDelaunay : Exception
    {
        public EDelaunay()
        { }

        public EDelaunay(string message) : base(message)
        { }

        public EDelaunay(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
