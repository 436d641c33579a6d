/*
 * Exception type for failed flash commands, readbacks and verify checks, with an optional inner
 * exception.
 */
using System;

namespace Keysight.UXM.Platform.CIU
{
    [Serializable]
    public class FlashException : Exception
    {
        public FlashException(string msg)
            :base(msg)
        {
        }

        public FlashException(string msg, Exception inner)
            : base(msg, inner)
        {

        }
    }
}
