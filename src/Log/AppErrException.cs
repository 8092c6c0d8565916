/*
 * Defines an application exception that adds nothing to its base type beyond message-only
 * constructors and the protected constructor used when an instance is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace dravaza.sdk.win.Log
{
    [Serializable()]
    public class AppErrException : System.ApplicationException
    {
        public AppErrException() { }

        public AppErrException(string sMsg)
            : base(sMsg)
        { }

        protected AppErrException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
