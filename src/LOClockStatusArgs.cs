/*
 * Event data reporting whether the LO clock is locked, fixed once at construction.
 */
using System;

namespace Keysight.UXM.Platform.CIU
{
    public class LOClockStatusArgs : EventArgs
    {
        public LOClockStatusArgs(bool locked)
        {
            this.Locked = locked;
        }

        public bool Locked
        {
            get;
            private set;
        }
    }
}
