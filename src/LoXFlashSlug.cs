/*
 * Sets up a flash using commands 0x13 to 0x15, 256-byte pages and erase blocks, with swapped
 * bytes.
 */
namespace Keysight.UXM.Platform.CIU
{
    internal class LoXFlashSlug : FlashFa
    {
        public LoXFlashSlug(CIUDDSLoSource device, int bramOffset)
            : base(device, bramOffset, 0x13, 0x14, 0x15)
        {
            PageSize = 256;
            m_EraseSize = 256;
            swapBytes = true;
        }
    }
}
