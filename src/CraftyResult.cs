using System;

namespace Launchie
{
    /// <summary>
    /// Represent the result of a process
    /// </summary>
    public class CraftyResult
    {
        public const int UNKNOWN = -2;
        public const int ERROR = -1;
        public const int NO = 0;
        public const int YES = 1;
        /// <summary>
        /// OK shares 1 with YES, and the CHECK_ values reuse 0 and 1, so a code is read by context.
        /// </summary>
        public const int OK = 1;

        public const int CHECK_NO_PATCH = 0;
        public const int CHECK_PATCH_EXISTS = 1;

        public Exception Exception;
        /// <summary>
        /// Stays UNKNOWN when the parameterless constructor is used.
        /// </summary>
        public int Code = UNKNOWN;

        /// <summary>
        /// Initializes the result.
        /// </summary>
        public CraftyResult()
        { 
        }

        /// <summary>
        /// Initializes the result.
        /// </summary>
        /// <param name="code">The result code</param>
        public CraftyResult(int code)
        {
            Code = code;
        }
    }
}
