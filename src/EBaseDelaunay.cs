/*
 * Exception derived from EDelaunay, so catching EDelaunay also catches it; constructors pass
 * message and inner exception to the base.
 */
using System;

namespace Galmevo.EVLibrary
{
    public class EBaseDelaunay : EDelaunay
    {
        public EBaseDelaunay()
        { }

        public EBaseDelaunay(string message) : base(message)
        { }

        public EBaseDelaunay(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
