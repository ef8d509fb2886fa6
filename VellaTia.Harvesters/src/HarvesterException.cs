/*
 * Exception type for harvester errors. Its four constructors pass straight to Exception, and the
 * serialization constructor plus the Serializable attribute let instances be serialized.
 */
using System;
using System.Runtime.Serialization;

namespace VellaTia.Harvesters
{
    [Serializable]
    public class HarvesterException : Exception
    {
        public HarvesterException()
        {
        }

        public HarvesterException(String message)
            : base(message)
        {
        }

        public HarvesterException(String message, Exception innerException)
            : base(message, innerException)
        {
        }

        public HarvesterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
