/*
 * Carries optional device details into device construction. Also defines ExtendedDeviceInfo, a
 * serializable pair of identifiers that formats itself through PropertyListFormatter.
 */
using System;

namespace Valvalix.HardwareAPI
{
    public struct DeviceCreationArgs
    {
        internal DeviceInfo? deviceInfo { get; }
        internal ExtendedDeviceInfo? extendedDeviceInfo { get; }

        internal DeviceCreationArgs(DeviceInfo? deviceInfo, ExtendedDeviceInfo? extendedDeviceInfo)
        {
            this.deviceInfo = deviceInfo;
            this.extendedDeviceInfo = extendedDeviceInfo;
        }
    }

    [Serializable]
    public struct ExtendedDeviceInfo
    {
        public Guid deviceId;
        public Guid firmwareVersionId;

        /// <summary>
        /// Arguments pass straight through, and only null falls back to the formatter defaults. The
        /// default prefix and suffix here are not null, so no parentheses are added. The
        /// parameterless override keeps them: "(Device ID: …, Firmware Version ID: …)".
        /// </summary>
        public string ToString(string separator = "", Func<(string label, object value), string> formatter = null, string prefix = "", string suffix = "")
        {
            return PropertyListFormatter.Format(
                    separator,
                    formatter,
                    prefix,
                    suffix,
                    ("Device ID", deviceId),
                    ("Firmware Version ID", firmwareVersionId)
            );
        }

        public override string ToString()
        {
            return PropertyListFormatter.Format(
                    ("Device ID", deviceId),
                    ("Firmware Version ID", firmwareVersionId)
            );
        }
    }
}
