/*
 * Defines the value exception and a factory that logs a new one to the Data logger and returns it
 * for the caller to throw.
 */
using System;

namespace Common
{
    public class LocksmithValueException : Exception
    {
        public LocksmithValueException() : base() { }

        public LocksmithValueException(string message) : base(message) { }

        public LocksmithValueException(string message, Exception innerException) : base(message, innerException) { }

        public static LocksmithValueException CreateAndProcessValueException(string msg)
        {
            // Process the exception to the log as well
            LocksmithValueException lve = new LocksmithValueException(": " + msg);
            // It is logged before any throw, so the logged exception has no stack trace.
            LocksmithLog.DataLogger.Error(lve.Message, lve);
            return (lve);
        }
    }
}
