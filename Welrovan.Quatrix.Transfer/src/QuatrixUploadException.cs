/*
 * Upload-failure exception that hands a message and numeric code to its base type and logs an
 * error, tagged "qxtransfer", on direct construction.
 */
using System;

namespace Welrovan.Quatrix.Transfer
{
	[Serializable]
	public class QuatrixUploadException : Welrovan.Quatrix.QuatrixException
	{

        public QuatrixUploadException(string msg, int code)
            : base(msg, code)
        {
            Debug.Logger.Error("qxtransfer", this, "QuatrixUploadException");
        }

        /// <summary>
        /// Deserialization constructor; unlike the public one, it writes no log entry.
        /// </summary>
        protected QuatrixUploadException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }

    }

}
