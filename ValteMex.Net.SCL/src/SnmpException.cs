/*
 * Carries an SnmpErrorCode together with the message that SnmpUtils.LookupErrorMessage gives for
 * that code.
 */
using System;
using System.Runtime.Serialization;

namespace ValteMex.Net.SCL
{
	[Serializable]
	public class SnmpException : ApplicationException
	{
        /// <summary>
        /// Kept beside the looked-up message so callers can test the code itself.
        /// </summary>
        private SnmpErrorCode _errCode;

        public SnmpException(SnmpErrorCode code)
            : base(SnmpUtils.LookupErrorMessage(code))
        {
            _errCode = code;
        }

        public SnmpException(SnmpErrorCode code, Exception inner)
            : base(SnmpUtils.LookupErrorMessage(code), inner)
        {
            _errCode = code;
        }

        protected SnmpException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        public SnmpErrorCode ErrorCode
        {
            get { return _errCode; }
        }
    }
}
