/*
 * An exception type that can wrap another, reusing its message and keeping it as the inner
 * exception.
 */
using System;

namespace GalsaNia.Shared.Authentication
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException()
        {}

        /// <summary>
        /// ex must not be null, because its Message is read before the base constructor runs.
        /// </summary>
        public AuthenticationException(Exception ex) : base(ex.Message, ex)
        { }
    }
}
