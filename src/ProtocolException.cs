using System;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Base protocol exception
    /// </summary>
    [Serializable]
    public class ProtocolException : System.Exception
    {
        /// <summary>
        /// Base constructor
        /// </summary>
        /// <param name="msg"></param>
        public ProtocolException(string msg) : base(msg) { }
        /// <summary>
        /// Constructor with an inner exception
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="inner"></param>
        public ProtocolException(string msg, System.Exception inner) : base(msg, inner) { }
    }
}
