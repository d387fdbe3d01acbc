using System;
using System.Runtime.Serialization;

namespace Welrovan.Quatrix
{
    /// <summary>
    /// An error the service reported, with its code.
    /// </summary>
    [Serializable]
    public class QuatrixException : Exception
    {
        public int Code { get; private set; }

        public QuatrixException(string message, int code) : base(message)
        {
            Code = code;
        }

        protected QuatrixException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            Code = info.GetInt32("Code");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Code", Code);
        }
    }

    /// <summary>
    /// The session is gone or was never opened.
    /// </summary>
    [Serializable]
    public class QuatrixAuthorizationException : QuatrixException
    {
        public QuatrixAuthorizationException(string message, int code) : base(message, code) { }
    }

    /// <summary>
    /// The account is not allowed to do this (codes 50 and 90).
    /// </summary>
    [Serializable]
    public class QuatrixNotAllowedException : QuatrixException
    {
        public QuatrixNotAllowedException(string message, int code) : base(message, code) { }
    }

    [Serializable]
    public class QuatrixContactExistsException : QuatrixException
    {
        public QuatrixContactExistsException(string message, int code) : base(message, code) { }
    }

    /// <summary>
    /// A value sent to the service was refused as malformed.
    /// </summary>
    [Serializable]
    public class QuatrixParameterException : QuatrixException
    {
        public QuatrixParameterException(string message, int code) : base(message, code) { }
    }

    /// <summary>
    /// The client's address is blacklisted on the service.
    /// </summary>
    [Serializable]
    public class QuatrixBlacklistException : QuatrixException
    {
        public string ip { get; private set; }

        public QuatrixBlacklistException(string message, int code, string ip) : base(message, code)
        {
            this.ip = ip;
        }
    }
}
