/*
 * Mutable structs for alignment data: an alignment value with its quantity, and per-gain-control
 * values grouped with two LO attenuations and an amplify flag.
 */
namespace Keysight.UXM.Platform.CIU
{
    public struct AlignmentValue
    {
        public double Alignment { get; set; }
        public AttenuationQuantity Quantity { get; set; }
    }

    public struct AlignmentInformation
    {
        public double LOAtt1 { get; set; }
        public double LOAtt2 { get; set; }
        public bool UCStageAmplify { get; set; }
        /// <summary>
        /// Null in a default-constructed struct until assigned.
        /// </summary>
        public System.Collections.Generic.Dictionary<UpDownPowerGainControl, AlignmentValue> AttenuatorSettings { get; set; }
    }
}
