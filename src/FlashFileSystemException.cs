using System;

namespace Keysight.UXM.Platform.CIU
{
    /// <summary>
    /// Exception class when Module FlashFileSystem throws an exception
    /// </summary>
    [Serializable]
    internal class FlashFileSystemException : Exception
    {
        /// <summary>
        /// Only a message is kept here; the InnerException stays null.
        /// </summary>
        public FlashFileSystemException(String msg) : base(msg) { }
        /// <summary>
        /// Keeps the underlying exception as InnerException so the original failure is still
        /// reported.
        /// </summary>
        public FlashFileSystemException(String msg, Exception ex) : base(msg, ex) { }
    }
}
