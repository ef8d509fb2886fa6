/*
 * Defines the exception type for builder failures, with the standard constructors, including the
 * serialization constructor that lets it cross serialization boundaries.
 */
using System;

namespace VellaTia.Builders
{
    [Serializable]
    public class BuilderException : Exception
    {
        public BuilderException() { }
        public BuilderException(string message) : base(message) { }
        public BuilderException(string message, Exception innerException) : base(message, innerException) { }
        public BuilderException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
