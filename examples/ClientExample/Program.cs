using System;
using System.Numerics;
using Valvalix.Inverse;

// Connects a client to the device service, opens the first Inverse3 and prints a few cursor
// states while it pushes the cursor up with a small force.
var client = new Client(CoordinateSystem.YUp);
client.Connect();
var arm = client.DeviceOpenFirst(DeviceType.Inverse3) ?? throw new Exception("no Inverse3");
client.CursorStateChanged += (id, state) => Console.WriteLine($"device {id}: position {state.position}, velocity {state.velocity}");
for (var i = 0; i < 5; i++)
{
    client.CursorSetForce(arm, new CursorForce { force = new Vector3(0, 1, 0) });
    while (client.Poll() == Ret.Ok) { }
}
client.DeviceClose(arm);
client.Disconnect();
