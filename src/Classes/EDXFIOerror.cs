/*
 * Declares an exception type that adds nothing beyond Exception's parameterless and message-taking
 * constructors.
 */
using System;

namespace Galmevo.EVLibrary.Classes
{
    #region Extended IO Error

    public class EDXFIOerror : Exception
    {
        public EDXFIOerror()
        {

        }

        public EDXFIOerror(string s)
            : base(s)
        {

        }
    }

    #endregion
}
