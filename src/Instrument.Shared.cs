/*
 * Callback signatures for per-sensor temperature alerts and reference frequency lock changes.
 */
using System;

namespace Keysight.UXM.Platform.CIU
{
    public delegate void TemperatureAlert(object sender, ushort sensor, double temperature);
    public delegate void ReferenceFrequencyLockStateChange(object sender, bool locked);
}
