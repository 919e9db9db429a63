using System;
using System.Threading;
using Valvalix.HardwareAPI;

// Opens an Inverse3 at the address given (default COM7), prints what it reports, pushes it with a
// small force for a moment, and disposes it.
var address = args.Length > 0 ? args[0] : "COM7";
using (var device = new Inverse3(address))
{
    var started = DateTime.Now;
    while (device.status != DeviceStatus.Active && device.status != DeviceStatus.Faulted && DateTime.Now - started < TimeSpan.FromSeconds(5))
        Thread.Sleep(10);
    Thread.Sleep(200);

    Console.WriteLine($"status:   {device.status} {device.exception?.Message}");
    Console.WriteLine($"info:     {device.deviceInfo}");
    Console.WriteLine($"name:     {device.name ?? "(none)"}");
    Console.WriteLine($"position: {device.cursorPosition}");

    device.SetCursorForce(1.0f, 0.0f, 0.0f);
    Thread.Sleep(300);
    device.SetCursorForce(0.0f, 0.0f, 0.0f);
    Console.WriteLine($"position: {device.cursorPosition} after a force along x");

    Console.WriteLine($"config:   handedness {device.handedness}, gravity compensation {device.gravityCompensationEnabled} ({device.gravityCompensationScaleFactor}), torque scaling {device.torqueScalingEnabled}");
    Console.WriteLine($"status:   powered {device.QueryPowerStatus()}, temperature {device.QueryTemperature()}, motor currents {device.QueryMotorCurrents()}");
}
