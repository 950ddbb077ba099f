/*
 * Raised by Profiler.Register when a tag's KeyHash is already registered.
 */
using System;

namespace DORDEREN
{
    public class ProfilerException : Exception
    {
        public ProfilerException(string message) : base(message)
        {
        }
    }
}
