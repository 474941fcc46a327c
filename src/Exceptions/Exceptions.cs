using System;

namespace Launchie.Exceptions
{
    /// <summary>
    /// Throws when java version is not 1.7 or higher.
    /// </summary>
    public class InsufficientJavaVersionException : Exception
    {
        /// <summary>
        /// Fixed text. The base constructor gets no message, so this override is the only one
        /// shown.
        /// </summary>
        public override string Message
        {
            get
            {
                return "ERROR! Insufficient Java JRE version. Required 1.7 or higher. Please install it from http://www.oracle.com.";
            }
        }

        public InsufficientJavaVersionException() : base() { }
    }
    /// <summary>
    /// Throws when java is not installed.
    /// </summary>
    public class MissingJavaException : Exception
    {
        /// <summary>
        /// Same fixed-message pattern as the Java version exception.
        /// </summary>
        public override string Message
        {
            get
            {
                return "ERROR! Missing Java JRE. Required 1.7 or higher. Please install it from http://www.oracle.com.";
            }
        }

        public MissingJavaException() : base() { }
    }
}
