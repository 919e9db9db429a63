using System;
using System.IO;
using System.Linq;
using Valvalix.HardwareAPI;
using Xunit;

namespace Valvalix.Tests.Devices
{
    public class NameServiceTests
    {
        [Fact]
        public void NamesComeFromTheServiceThenFromTheCache()
        {
            var names = Path.Combine(Path.GetTempPath(), "Valvalix", "HardwareAPI", "device-names");
            // Declared outside the service block, so the same device id 4672 is opened again after
            // the service stops.
            using var arm = StandIn.Device("inverse3", 4672);
            try
            {
                using (var service = StandIn.NameService("4672=Lefty"))
                {
                    Environment.SetEnvironmentVariable("VALVALIX_NAME_SERVICE", service.address);
                    using var device = Inverse3Tests.Open(arm);
                    Assert.Equal("Lefty", device.name);
                    // Polls instead of checking once, since the name file may appear only after
                    // Open returns.
                    Assert.True(StandIn.WaitFor(() => Directory.Exists(names) && Directory.GetFiles(names, "*", SearchOption.AllDirectories).Any(f => File.ReadAllText(f) == "Lefty")));
                }

                // The service is stopped: the second device takes the name from the cache.
                using (var device = Inverse3Tests.Open(arm))
                {
                    Assert.Equal("Lefty", device.name);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("VALVALIX_NAME_SERVICE", null);
            }
        }

        [Fact]
        public void AnUnknownIdLeavesTheNameEmpty()
        {
            using var service = StandIn.NameService("4672=Lefty");
            using var arm = StandIn.Device("inverse3", 4673);
            Environment.SetEnvironmentVariable("VALVALIX_NAME_SERVICE", service.address);
            try
            {
                using var device = Inverse3Tests.Open(arm);
                Assert.Null(device.name);
                Assert.Equal(4673, device.deviceInfo.deviceId);
            }
            finally
            {
                Environment.SetEnvironmentVariable("VALVALIX_NAME_SERVICE", null);
            }
        }
    }
}
