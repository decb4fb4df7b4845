/*
 * Wraps failures as policy exceptions and writes each one to the data log. Both factory methods
 * log first and then return the exception without throwing it, so the caller must throw it, as
 * Policy does.
 */
using System;

using Common;

namespace PolicyFramework
{
    public class LocksmithPolicyException : Exception
    {
        public LocksmithPolicyException() : base() { }

        public LocksmithPolicyException(string message) : base(message) { }

        public LocksmithPolicyException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Keeps the caught exception as the inner exception and reuses its message, so the log
        /// entry and the new exception show the same text.
        /// </summary>
        public static LocksmithPolicyException ProcessPolicyException(Exception e)
        {
            LocksmithLog.DataLogger.Error(e.Message, e);
            return (new LocksmithPolicyException(e.Message, e));
        }

        /// <summary>
        /// The message gets a ": " prefix before logging, so a log entry for "x" reads ": x".
        /// </summary>
        public static LocksmithPolicyException CreateAndProcessPolicyException(string msg)
        {
            // Process the exception to the log as well
            LocksmithPolicyException lpe = new LocksmithPolicyException(": " + msg);
            LocksmithLog.DataLogger.Error(lpe.Message, lpe);
            return (lpe);
        }
    }
}
