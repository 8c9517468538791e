/*
 * NotImplementedException subtype whose message defaults to an empty string when none is given.
 */
using System;

namespace EWFLib.Exceptions
{
    public class ElrerixNotImplementedException : NotImplementedException
    {
        public ElrerixNotImplementedException(String message = "") : base(message)
        {
        }
    }
}
