using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Xunit;

namespace Valvalix.Tests.Inverse
{
    using Valvalix.Inverse;

    /// <summary>
    /// Client against the stand-in native library (stubs/inverse), whose devices are shared by the
    /// whole process: one class, so the tests run one after another.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Stops at the first Poll result other than Ok; the tests call it before reading anything
        /// an event handler or callback has recorded.
        /// </summary>
        private static void Drain(Client client)
        {
            while (client.Poll() == Ret.Ok) { }
        }

        /// <summary>
        /// Connects, opens the first device of the type (none for Nil), runs body, disconnects.
        /// </summary>
        private static void Run(Action<Client, uint> body, DeviceType type = DeviceType.Inverse3, CoordinateSystem coordinateSystem = CoordinateSystem.Device)
        {
            var client = new Client(coordinateSystem);
            Assert.Equal(Ret.Ok, client.Connect("tests"));
            try
            {
                // Nil opens nothing and passes 0 as the id; for other types a null from
                // DeviceOpenFirst means no device was opened and fails the test at once.
                var id = type == DeviceType.Nil ? 0 : client.DeviceOpenFirst(type) ?? throw new Exception("no device");
                // Clears the connect announcements and the open reply, so handlers that body adds
                // afterwards see only its own traffic.
                Drain(client);
                body(client, id);
            }
            finally
            {
                // Runs even when body throws, so the next test never meets a client still
                // connected from this one.
                client.Disconnect();
            }
        }

        [Fact]
        public void ConnectAnnouncesDevicesAndDisconnects()
        {
            var client = new Client(CoordinateSystem.Device);
            int available = 0, disconnected = 0;
            StatsService? stats = null;
            // Nil announcements are not counted; across both Connect calls the count reaches 4,
            // two devices per connection, as DeviceList shows in DevicesListOpenAndClose.
            client.DeviceAvailable += (_, device) => available += device.type == DeviceType.Nil ? 0 : 1;
            client.ServiceStatsChanged += (_, s) => stats = s;
            client.Disconnected += () => disconnected++;
            // The id is 0 before the first Connect and again after Disconnect.
            Assert.Equal(0ul, client.GetClientId());
            Assert.Equal(Ret.Ok, client.Connect("60001", "60000"));
            Assert.Equal("127.0.0.1:60001", client.GetSocketAddrStr());
            Assert.Equal(Ret.Ok, client.Connect());
            Assert.NotEqual(0ul, client.GetClientId());
            Assert.StartsWith("127.0.0.1:", client.GetSocketAddrStr());
            Assert.Equal((uint) Environment.ProcessId, client.GetProcessId());
            Assert.Equal(Ret.Ok, client.Disconnect());
            Drain(client);
            // Only the explicit Disconnect raises Disconnected, though Connect ran twice; the last
            // service stats counted two devices.
            Assert.Equal((4, 1, 2u), (available, disconnected, stats.Value.devices));
            Assert.Equal(0ul, client.GetClientId());
            // Once disconnected, a plain request returns ErrUnknown and a Sync request throws with
            // that code in its message.
            Assert.Equal(Ret.ErrUnknown, client.Ping());
            Assert.Contains("ErrUnknown", Assert.Throws<Exception>(() => client.DeviceOpenSync(1)).Message);
        }

        [Fact]
        public void PingAnswersEventAndCallback()
        {
            Run((client, _) =>
            {
                int events = 0, callbacks = 0;
                client.Pong += () => events++;
                Assert.Equal(Ret.Ok, client.Ping());
                // Two pings give one Pong event and one callback, so the reply to the request that
                // carried a callback went to that callback and not to Pong.
                Assert.Equal(Ret.Ok, client.Ping(() => callbacks++));
                Drain(client);
                Assert.Equal((1, 1), (events, callbacks));
            }, DeviceType.Nil);
        }

        [Fact]
        public void DevicesListOpenAndClose()
        {
            Run((client, _) =>
            {
                // The unfiltered list holds the grip and the arm; each list filtered by type must
                // hold exactly one device.
                Assert.Equal(2, client.DeviceList().Count);
                var grip = Assert.Single(client.DeviceList(DeviceType.VerseGrip));
                var arm = Assert.Single(client.DeviceList(DeviceType.Inverse3));
                uint? opened = null, closed = null;
                StatsDevice? stats = null;
                client.DeviceClosed += id => closed = id;
                client.DeviceStatsChanged += (_, s) => stats = s;
                Assert.Equal(Ret.Ok, client.DeviceOpen(grip, id => opened = id));
                Assert.Equal(Ret.Ok, client.DeviceClose(grip));
                Drain(client);
                // Both the open callback and DeviceClosed report the grip id, and the device stats
                // count at least the open and the close commands.
                Assert.Equal((grip, grip), (opened, closed));
                Assert.True(stats.Value.commands >= 2);
                Assert.Equal(arm, client.DeviceOpenSync(arm));
                // Latest shows this client as the arm's owner while the arm is open, and owner 0
                // once it is closed; the final open by type finds the same arm again.
                Assert.Equal(client.GetClientId(), client.Latest(arm).Item1.device.ownerCid);
                Assert.Equal(arm, client.DeviceCloseSync(arm));
                Assert.Equal(0ul, client.Latest(arm).Item1.device.ownerCid);
                Assert.Equal(arm, client.DeviceOpenFirstSync(DeviceType.Inverse3));
            }, DeviceType.Nil);
        }

        [Fact]
        public void StateEventsAreInAppAxes()
        {
            Run((app, arm) =>
            {
                CursorState cursor = default;
                JointsState joints = default;
                app.CursorStateChanged += (_, s) => cursor = s;
                app.JointsStateChanged += (_, s) => joints = s;
                // app reads in YUp axes while this second client reads the same arm in Device
                // axes, so one write is seen in both frames.
                var device = new Client(CoordinateSystem.Device);
                Assert.Equal(Ret.Ok, device.Connect());
                Assert.Equal(Ret.Ok, app.CursorSetPosition(arm, new CursorPosition { position = new Vector3(0.1f, 0.2f, 0.3f) }));
                Drain(app);
                Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), cursor.position);
                // Device x is app x, device y is app -z and device z is app y: app (0.1, 0.2, 0.3)
                // becomes (0.1, -0.3, 0.2) on the device side.
                Assert.Equal(new Vector3(0.1f, -0.3f, 0.2f), ((CursorState) device.Latest(arm).Item3).position);
                Assert.Equal(Ret.Ok, app.JointsSetAngles(arm, new JointsAngles { angles = new Vector3(1, 2, 3) }));
                Drain(app);
                Assert.Equal(new Vector3(1, 2, 3), joints.angles);
                // Joint angles follow the same axis map: (1, 2, 3) becomes (1, -3, 2).
                Assert.Equal(new Vector3(1, -3, 2), ((JointsState) device.Latest(arm).Item3).angles);
                device.Disconnect();
            }, coordinateSystem: CoordinateSystem.YUp);
        }

        [Fact]
        public void ForceAndTorqueMoveThePositionAndAnglesSet()
        {
            Run((client, arm) =>
            {
                CursorState cursor = default;
                JointsState joints = default;
                client.CursorStateChanged += (_, s) => cursor = s;
                client.JointsStateChanged += (_, s) => joints = s;
                client.CursorSetPosition(arm, new CursorPosition { position = Vector3.Zero });
                // Starting from the origin set just before, ten force commands along z must leave
                // a positive z position and velocity while x stays exactly 0.
                for (var i = 0; i < 10; i++) client.CursorSetForce(arm, new CursorForce { force = Vector3.UnitZ });
                Drain(client);
                Assert.True(cursor.position.Z > 0 && cursor.velocity.Z > 0 && cursor.position.X == 0);
                // Torque about x likewise moves only the first angle, starting from the zero
                // angles set here.
                client.JointsSetAngles(arm, new JointsAngles { angles = Vector3.Zero });
                client.JointsSetTorque(arm, new JointsTorque { torque = Vector3.UnitX });
                Drain(client);
                Assert.True(joints.angles.X > 0 && joints.angularVelocity.X > 0 && joints.angles.Y == 0);
            });
        }

        [Fact]
        public void SyncRequestTimesOutWhileStatesStream()
        {
            Run((client, arm) =>
            {
                // The states outrun a slow handler, and the full queue loses the reply.
                client.CursorStateChanged += (_, _) => Thread.Sleep(2);
                // Fills the queue before the sync request starts; the thread below keeps it full
                // while the request waits.
                for (var i = 0; i < 300; i++) client.CursorSetForce(arm, new CursorForce());
                var done = false;
                var stream = new Thread(() =>
                {
                    // The four-second limit ends the thread on its own if the assertion throws
                    // before done is set.
                    var until = DateTime.UtcNow.AddSeconds(4);
                    while (!Volatile.Read(ref done) && DateTime.UtcNow < until) client.CursorSetForce(arm, new CursorForce());
                });
                stream.Start();
                var start = DateTime.UtcNow;
                var e = Assert.Throws<Exception>(() => client.GetOrientationSync(arm));
                Volatile.Write(ref done, true);
                stream.Join();
                Assert.Contains("ErrTimeout", e.Message);
                // Under 3 s, which is before the stream thread's 4 s limit, so the timeout belongs
                // to the sync request itself and not to the stream running dry.
                Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(3));
            });
        }

        [Fact]
        public void OrientationOfTheGripInAppAxes()
        {
            Run((client, grip) =>
            {
                // A quarter turn about the device's z is one about the app's y.
                var expected = new Quaternion(0, 0.70710678f, 0, 0.70710678f);
                // Quaternion takes x, y, z, w, so the expected value is sin 45° on y and cos 45°
                // on w; the second item of Latest already carries the grip's state in app axes, as
                // does the Sync reply.
                Assert.Equal(expected, ((VerseGripState) client.Latest(grip).Item2).quaternion);
                Assert.Equal(expected, client.GetOrientationSync(grip).Value.quaternion);
                Orientation? viaEvent = null, viaCallback = null;
                client.OrientationChanged += (_, o) => viaEvent = o;
                client.GetOrientation(grip);
                client.GetOrientation(grip, (_, o) => viaCallback = o);
                Drain(client);
                Assert.Equal((expected, expected), (viaEvent.Value.quaternion, viaCallback.Value.quaternion));
            }, DeviceType.VerseGrip, CoordinateSystem.YUp);
        }

        [Fact]
        public void ConfigGravityCompensationAndSave()
        {
            Run((client, arm) =>
            {
                var off = new ConfigGravityCompensation { enabled = false, gravityScaleFactor = 0.5f };
                var on = new ConfigGravityCompensation { enabled = true, gravityScaleFactor = 1f };
                ConfigGravityCompensation? viaEvent = null, viaCallback = null;
                client.GravityCompensationConfigChanged += (_, c) => viaEvent = c;
                // The Sync set returns the configuration now in force, so it must equal what was
                // sent, including the 0.5 scale.
                Assert.Equal(off, client.ConfigSetGravityCompensationSync(arm, off));
                client.ConfigGetGravityCompensation(arm);
                client.ConfigGetGravityCompensation(arm, (_, c) => viaCallback = c);
                Drain(client);
                Assert.Equal((off, off), (viaEvent.Value, viaCallback.Value));
                client.ConfigSetGravityCompensation(arm, on);
                // One set raises the event and the other, which has a callback, updates
                // viaCallback; both must now hold on, and so must a fresh Sync get.
                client.ConfigSetGravityCompensation(arm, on, (_, c) => viaCallback = c);
                Drain(client);
                Assert.Equal((on, on, on), (viaEvent.Value, viaCallback.Value, client.ConfigGetGravityCompensationSync(arm).Value));
                ConfigSave? saved = null;
                client.ConfigSaved += (_, s) => saved = s;
                client.ConfigSave(arm);
                Drain(client);
                // The off and on sets made before the first save count as one updated parameter;
                // with nothing set since, the callback save and the Sync save report 0.
                Assert.Equal(1, saved.Value.parametersUpdated);
                client.ConfigSave(arm, (_, s) => saved = s);
                Drain(client);
                Assert.Equal(0, saved.Value.parametersUpdated);
                Assert.Equal(0, client.ConfigSaveSync(arm).Value.parametersUpdated);
            });
        }

        [Fact]
        public void ConfigTorqueScalingAndHandedness()
        {
            Run((client, arm) =>
            {
                ConfigTorqueScaling? scaling = null;
                ConfigHandedness? handedness = null;
                client.TorqueScalingConfigChanged += (_, c) => scaling = c;
                client.HandednessConfigChanged += (_, c) => handedness = c;
                // The Sync set returns the new setting, so disabling scaling returns enabled
                // false.
                Assert.False(client.ConfigSetTorqueScalingSync(arm, new ConfigTorqueScaling { enabled = false }).Value.enabled);
                client.ConfigGetTorqueScaling(arm);
                Drain(client);
                Assert.False(scaling.Value.enabled);
                client.ConfigSetTorqueScaling(arm, new ConfigTorqueScaling { enabled = true }, (_, c) => scaling = c);
                client.ConfigGetTorqueScaling(arm, (_, c) => scaling = c);
                Drain(client);
                Assert.True(scaling.Value.enabled && client.ConfigGetTorqueScalingSync(arm).Value.enabled);
                client.ConfigSetHandedness(arm, new ConfigHandedness { handedness = HandednessType.Left });
                client.ConfigGetHandedness(arm, (_, c) => handedness = c);
                Drain(client);
                Assert.Equal(HandednessType.Left, handedness.Value.handedness);
                // The handedness set through config also shows in the arm's latest InverseState.
                Assert.Equal(HandednessType.Left, ((InverseState) client.Latest(arm).Item2).handedness);
                client.ConfigSetHandedness(arm, new ConfigHandedness { handedness = HandednessType.Right }, (_, c) => handedness = c);
                client.ConfigGetHandedness(arm);
                Drain(client);
                Assert.Equal(HandednessType.Right, handedness.Value.handedness);
                Assert.Equal(HandednessType.Left, client.ConfigSetHandednessSync(arm, new ConfigHandedness { handedness = HandednessType.Left }).Value.handedness);
                Assert.Equal(HandednessType.Left, client.ConfigGetHandednessSync(arm).Value.handedness);
                Assert.Equal(arm, client.DeviceCloseSync(arm));
                // With the arm closed and set to Left, asking for the first right-handed Inverse3
                // finds nothing.
                Assert.Null(client.DeviceOpenFirst(DeviceType.Inverse3, handedness: HandednessType.Right));
                client.ConfigSetHandednessSync(arm, new ConfigHandedness { handedness = HandednessType.Right });
            });
        }

        [Fact]
        public void MotorCurrentAndPowerSupplyStatus()
        {
            Run((client, arm) =>
            {
                client.JointsSetTorque(arm, new JointsTorque { torque = new Vector3(0.1f, 0.2f, 0.3f) });
                var current = client.StatusGetMotorCurrentSync(arm).Value;
                // Torques of (0.1, 0.2, 0.3) give currents of (1, 2, 3), ten times each torque,
                // rounded to three places to absorb float error.
                Assert.Equal(new[] { 1f, 2f, 3f }, new[] { current.motor1Current, current.motor2Current, current.motor3Current }.Select(c => MathF.Round(c, 3)));
                StatusMotorCurrent? currentEvent = null;
                StatusPowerSupply? power = null, powerEvent = null;
                client.MotorCurrentStatusChanged += (_, c) => currentEvent = c;
                client.PowerSupplyStatusChanged += (_, p) => powerEvent = p;
                client.StatusGetMotorCurrent(arm);
                client.StatusGetPowerSupply(arm);
                client.StatusGetPowerSupply(arm, (_, p) => power = p);
                Drain(client);
                // The plain request reaches MotorCurrentStatusChanged with the same values the
                // Sync call returned.
                Assert.Equal(current, currentEvent.Value);
                // The event, the callback and the Sync call all report power status 1.
                Assert.Equal((1, 1, 1), (power.Value.powerStatus, powerEvent.Value.powerStatus, client.StatusGetPowerSupplySync(arm).Value.powerStatus));
            });
        }

        [Fact]
        public void ServiceListsClientsAndTellsClientInfo()
        {
            Run((client, _) =>
            {
                // A second client with its own description, so the service has two clients to list
                // and describe.
                var other = new Client(CoordinateSystem.Device);
                Assert.Equal(Ret.Ok, other.Connect("other"));
                ServiceListClients? listed = null, listedEvent = null;
                ServiceGetClient? info = null, infoEvent = null;
                ulong infoId = 0;
                client.ServiceClientsListed += l => listedEvent = l;
                client.ServiceClientGot += (id, c) => (infoId, infoEvent) = (id, c);
                client.ServiceGetListClients(0);
                client.ServiceGetListClients(l => listed = l);
                client.ServiceGetClientInfo(other.GetClientId());
                client.ServiceGetClientInfo(client.GetClientId(), (_, c) => info = c);
                Drain(client);
                // cids can hold more slots than there are clients, so only the first count entries
                // are taken as ids.
                var ids = listed.Value.cids.Take((int) listed.Value.count).ToArray();
                Assert.Contains(other.GetClientId(), ids);
                Assert.Contains(client.GetClientId(), ids);
                Assert.Equal(listed.Value.count, listedEvent.Value.count);
                // ServiceClientGot carries the requested id beside the info; the self lookup
                // returns this process's id and the description Run passed to Connect.
                Assert.Equal((other.GetClientId(), other.GetClientId(), "other"), (infoId, infoEvent.Value.cid, infoEvent.Value.desc));
                Assert.Equal((client.GetClientId(), (uint) Environment.ProcessId, "tests"), (info.Value.cid, info.Value.pid, info.Value.desc));
                other.Disconnect();
            }, DeviceType.Nil);
        }

        [Fact]
        public void MissingDeviceGetsErrorReplies()
        {
            Run((client, _) =>
            {
                const uint missing = 99;
                var errors = new List<uint>();
                var opened = false;
                // ErrUnknown errors record the id they carry and any other code records 1, so the
                // expected list also proves every error was ErrUnknown.
                client.ErrorEvent += (id, e) => errors.Add(e.code == Ret.ErrUnknown ? id : 1);
                // Opening an unknown id still returns Ok; the failure comes back later through
                // ErrorEvent.
                Assert.Equal(Ret.Ok, client.DeviceOpen(missing));
                Assert.Equal(Ret.Ok, client.DeviceOpen(missing, _ => opened = true));
                Assert.Equal(Ret.Ok, client.ServiceGetClientInfo(12345));
                Drain(client);
                // The two opens report the missing device id, the client-info lookup reports id 0,
                // and the open callback never runs.
                Assert.Equal(new[] { missing, missing, 0u }, errors);
                Assert.False(opened);
                // Sync requests and Latest throw for the unknown id, and a force command fails at
                // once with ErrUnknown.
                Assert.Throws<Exception>(() => client.ConfigGetHandednessSync(missing));
                Assert.Throws<Exception>(() => client.Latest(missing));
                Assert.Equal(Ret.ErrUnknown, client.CursorSetForce(missing, new CursorForce()));
            }, DeviceType.Nil);
        }

        [Fact]
        public void PollerDrivesTheEvents()
        {
            Run((client, arm) =>
            {
                var states = 0;
                var background = false;
                // The handler runs on the poller's thread, so the count is kept with Interlocked
                // and read here with Volatile.
                client.CursorStateChanged += (_, _) => { background = Thread.CurrentThread.IsBackground; Interlocked.Increment(ref states); };
                var poller = new ClientPoller(client);
                try
                {
                    for (var i = 0; i < 5; i++) client.CursorSetForce(arm, new CursorForce { force = Vector3.UnitZ });
                    var deadline = DateTime.UtcNow.AddSeconds(5);
                    while (Volatile.Read(ref states) < 5 && DateTime.UtcNow < deadline) Thread.Sleep(10);
                    // All five states arrive without any Drain in this test, and they arrive on a
                    // background thread.
                    Assert.Equal((5, true), (Volatile.Read(ref states), background));
                }
                finally
                {
                    // Stops the poller before Run disconnects, so no background Poll keeps running
                    // against the disconnected client.
                    poller.Stop();
                }
            });
        }
    }
}
