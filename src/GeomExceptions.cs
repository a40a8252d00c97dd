using System;

namespace Galmevo.EVLibrary
{
    /// <summary>A geometric calculation failed.</summary>
    public class EGeomCalc : Exception
    {
        public EGeomCalc(string message) : base(message) { }
    }

    /// <summary>A geometric structure failed its consistency check.</summary>
    public class EGeomVerify : Exception
    {
        public EGeomVerify(string message) : base(message) { }
    }

    /// <summary>Stored data failed verification.</summary>
    public class DataVerifyException : Exception
    {
        public DataVerifyException(string message) : base(message) { }
    }
}
