/*
 * Exception that carries only a message. The protected constructor lets serialization rebuild it
 * from SerializationInfo, as the Serializable attribute expects.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace dorvefen.crossplatform.core.Exceptions
{
    [Serializable]
    public class BadContextException : System.Exception
    {
        public BadContextException(string message)
            : base(message)
        {
        }

        protected BadContextException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
