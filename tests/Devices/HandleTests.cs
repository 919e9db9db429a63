/*
 * Opens Handle objects on StandIn.Device addresses and checks activation, the type derived from
 * the id, orientation, the user-data exchange in both directions, pausing and resuming of the
 * control tasks, and orientation calibration written under the temp folder. The theory pairs
 * 0x0102 with Wired and 0xF003 with Wireless. The last two tests pause the handle or use its bus
 * directly, to check a status query and an extended id request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valvalix.HardwareAPI;
using Valvalix.HardwareAPI.Transport;
using Xunit;

namespace Valvalix.Tests.Devices
{
    public class HandleTests
    {
        [Theory]
        [InlineData(0x0102, HandleType.Wired)]
        [InlineData(0xF003, HandleType.Wireless)]
        public void OpensAHandleAndExchangesItsState(int id, HandleType type)
        {
            using var standIn = StandIn.Device("handle", id);
            using var handle = new Handle(standIn.address);
            Assert.True(StandIn.WaitFor(() => handle.status == DeviceStatus.Active), $"{handle.status} {handle.exception}");
            Assert.Equal(type, handle.type);
            Assert.Equal(id, handle.deviceInfo.deviceId);

            // The stand-in reports 20 degrees about x, a hall level that counts as attached, and
            // echoes the user data it is sent.
            Assert.True(StandIn.WaitFor(() => handle.isAttached));
            // A 20° turn about x gives a quaternion with w = cos 10° ≈ 0.9848078 and x = sin 10° ≈
            // 0.1736482.
            Assert.Equal(0.9848078f, handle.orientation.w, 4);
            Assert.Equal(0.1736482f, handle.orientation.x, 4);
            handle.SetStateBytes(new byte[] { 1, 2, 3 });
            // The List overload returns the count of status bytes, so reaching 3 means the echo of
            // 1, 2, 3 has come back.
            Assert.True(StandIn.WaitFor(() => handle.GetStatusBytes(new List<byte>()) == 3));
            Assert.Equal(2, handle.GetStatusByte(1));
            var buffer = new byte[4];
            // Copying starts at index 2; the return value is still 3 although only bytes 1 and 2
            // fit in the 4-byte buffer.
            Assert.Equal(3, handle.GetStatusBytes(buffer, 2));
            Assert.Equal(new byte[] { 0, 0, 1, 2 }, buffer);

            // While paused, the new byte 9 goes unanswered for 600 ms and the handle still holds
            // three bytes; after resuming, the echo shrinks that to one.
            handle.PauseControlTasks();
            Thread.Sleep(300);
            handle.SetStateBytes(new byte[] { 9 });
            Thread.Sleep(300);
            Assert.Equal(3, handle.GetStatusBytes(new List<byte>()));
            handle.ResumeControlTasks();
            Assert.True(StandIn.WaitFor(() => handle.GetStatusBytes(new List<byte>()) == 1));

            // The calibration is kept in the cache, under the device.
            var calibrations = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Valvalix", "HardwareAPI", "calibration", "orientation");
            handle.CalibrateOrientation();
            // The directory and files are polled because they may appear only after
            // CalibrateOrientation has returned.
            Assert.True(StandIn.WaitFor(() => System.IO.Directory.Exists(calibrations) && System.IO.Directory.GetFiles(calibrations, "*.json", System.IO.SearchOption.AllDirectories).Length > 0));
        }

        [Fact]
        public void AWiredHandlesBusReadsTheFixedStatus()
        {
            using var standIn = StandIn.Device("handle", 0x0103);
            using var handle = new Handle(standIn.address);
            Assert.True(StandIn.WaitFor(() => handle.status == DeviceStatus.Active), $"{handle.status} {handle.exception}");
            handle.SetStateBytes(new byte[] { 7 });
            Assert.True(StandIn.WaitFor(() => handle.GetStatusBytes(new List<byte>()) == 1));
            // Pausing keeps the handle's own exchanges off the bus while the status query runs,
            // and the 2 s wait makes a hang fail the test instead of blocking it.
            handle.PauseControlTasks();
            Thread.Sleep(100);

            // Fewer than 4 user bytes still make the fixed 25 data bytes of a status.
            var query = Task.Run(((HandleMessageBus)handle.messageBus).HandleStatusQueryRequest);
            Assert.True(query.Wait(2000));
            Assert.Equal(new byte[] { 7 }, query.Result.userData);
        }

        [Fact]
        public void AWirelessHandlesBusAsksForTheDeviceIdInOneByte()
        {
            using var standIn = StandIn.Device("handle", 0xF004);
            using var handle = new Handle(standIn.address);
            Assert.True(StandIn.WaitFor(() => handle.status == DeviceStatus.Active), $"{handle.status} {handle.exception}");

            // An extended id request on a wireless handle returns a non-empty Guid.
            Assert.NotEqual(Guid.Empty, handle.messageBus.DeviceIdExtRequest().deviceId);
        }
    }
}
