/*
 * Exception types for the CIU platform: a general error with an optional inner exception, a
 * firmware-version mismatch carrying the minimum and actual versions, and a voltage error carrying
 * the measurement name with its detected and expected values. All three are marked serializable,
 * and the firmware mismatch writes its two versions into the serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace Keysight.UXM.Platform.CIU
{
    [Serializable]
    public class CIUException : System.Exception
    {
        public CIUException(string msg)
            : base(msg)
        {
        }

        public CIUException(string msg, System.Exception ex)
            : base(msg, ex)
        {
        }
    }

    [Serializable]
    public class CIUFWMismatchException : System.Exception
    {
        public CIUFWMismatchException(string msg, Version minimumRequired, Version actual)
            : base(msg)
        {
            this.MinimumFWRequired = minimumRequired;
            this.ActualVersion = actual;
        }

        public Version MinimumFWRequired { get; private set; }
        public Version ActualVersion { get; private set; }

        /// <summary>
        /// Demands serialization-formatter permission from callers, then writes the base data first
        /// and both versions after it, keyed by their property names.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("ActualVersion", this.ActualVersion);
            info.AddValue("MinimumFWRequired", this.MinimumFWRequired);
        }
    }

    [Serializable]
    public class CIUVoltageException : System.Exception
    {
        /// <summary>
        /// The message goes to the base exception; the other arguments are kept as read-only
        /// properties.
        /// </summary>
        public CIUVoltageException(string msg, string measurement, double detectedVoltage, double expectedVoltage)
            : base(msg)
        {
            this.Measurement = measurement;
            this.DetectedVoltage = detectedVoltage;
            this.ExpectedVoltage = expectedVoltage;
        }

        public string Measurement { get; private set; }
        public double DetectedVoltage { get; private set; }
        public double ExpectedVoltage { get; private set; }
    }
}
