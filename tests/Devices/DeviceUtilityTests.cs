/*
 * Tests DeviceUtility.TryGetDevice finding an Inverse3 and a Handle at StandIn.Device addresses,
 * and finding nothing on a port that never answers. The scan result is kept in a private static
 * field, so the constructor clears that field through reflection before every test (xUnit builds
 * one instance per test). Dispose clears the name-service environment variable that one test sets,
 * so later tests run without it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Valvalix.HardwareAPI;
using Valvalix.HardwareAPI.Internal.Detection;
using Xunit;

namespace Valvalix.Tests.Devices
{
    public class DeviceUtilityTests : IDisposable
    {
        /// <summary>
        /// DeviceUtility starts one scan on first use and keeps it for the whole process: each test
        /// drops it, so that its own stand-in is scanned.
        /// </summary>
        static readonly FieldInfo s_AutoDetect = typeof(DeviceUtility).GetField("s_AutoDetect", BindingFlags.NonPublic | BindingFlags.Static);

        public DeviceUtilityTests() => s_AutoDetect.SetValue(null, null);

        public void Dispose() => Environment.SetEnvironmentVariable("VALVALIX_NAME_SERVICE", null);

        [Fact]
        public void FindsAnArmWithItsName()
        {
            // Id 4688 is 0x1250 in decimal, the id this test's device reports, so the scanned arm
            // is expected to take the name ScannedArm.
            using var names = StandIn.NameService("4688=ScannedArm");
            Environment.SetEnvironmentVariable("VALVALIX_NAME_SERVICE", names.address);
            using var standIn = StandIn.Device("inverse3", 0x1250);

            Assert.True(DeviceUtility.TryGetDevice<Inverse3>(out var device));
            using (device)
            {
                // The test waits for the device to reach Active, and on timeout the message shows
                // the status and exception.
                Assert.True(StandIn.WaitFor(() => device.status == DeviceStatus.Active), $"{device.status} {device.exception}");
                Assert.Equal(0x1250, device.deviceInfo.deviceId);
                Assert.Equal("ScannedArm", device.name);
            }
        }

        [Fact]
        public void FindsAHandle()
        {
            using var standIn = StandIn.Device("handle", 0x0042);

            Assert.True(DeviceUtility.TryGetDevice<Handle>(out var device));
            using (device)
            {
                Assert.True(StandIn.WaitFor(() => device.status == DeviceStatus.Active), $"{device.status} {device.exception}");
                Assert.Equal(0x0042, device.deviceInfo.deviceId);
            }
        }

        [Fact]
        public void FindsNothingOnASilentPort()
        {
            // Each open of the pseudo-terminal multiplexer gives a new terminal that nothing answers.
            var folder = Directory.CreateTempSubdirectory("valvalix-").FullName;
            File.CreateSymbolicLink(Path.Combine(folder, "COM7"), "/dev/ptmx");
            // COM7 is linked in the current directory, which becomes the scan's view of the port;
            // the finally block restores StandIn.root.
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.False(DeviceUtility.TryGetDevice<Inverse3>(out var device));
                Assert.Null(device);

                // Reads the AutoDetect held in the static field after the scan, showing that COM7
                // was tried and failed on a response timeout rather than being skipped.
                var statuses = ((AutoDetect)s_AutoDetect.GetValue(null)).storedValues.statuses.GetValues();
                Assert.Contains(statuses, x => x.endpoint.address == "COM7" && x.value == ScanTaskStatus.Faulted_ResponseTimedOut);
            }
            finally
            {
                Environment.CurrentDirectory = StandIn.root;
                Directory.Delete(folder, true);
            }
        }
    }
}
