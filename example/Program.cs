using System;
using System.Runtime.InteropServices;
using USBPxxS1COMLib;

// On Windows: USBPxxS1Ctl control = new USBPxxS1Ctl(); COM creates the registered control.
// There is no COM here, so the stand-in of stubs/ takes its place.
USBPxxS1CtlStandIn standIn = new USBPxxS1CtlStandIn();
USBPxxS1Ctl control = standIn;
control.DeviceConnected += handle => Console.WriteLine($"Module {handle} plugged in");
control.DeviceDisconnected += handle => Console.WriteLine($"Module {handle} unplugged");

int[] handles = args.Length > 0 ? Array.ConvertAll(args, int.Parse) : new[] { 1, 2 };
foreach (int handle in handles)
{
    standIn.Connect(handle);
}
foreach (int handle in handles)
{
    object dataIn = "value of module " + handle, none = null;
    control.USBPxxS1Command(handle, 1, ref dataIn, out object dataOut);
    control.USBPxxS1Command(handle, 1, ref none, out dataOut);
    Console.WriteLine($"Module {handle} read back: {dataOut}");
}

standIn.Disconnect(handles[0]);
try
{
    object none = null;
    control.USBPxxS1Command(handles[0], 1, ref none, out _);
}
catch (COMException e)
{
    Console.WriteLine($"Command on module {handles[0]} failed: {e.Message}");
}

// The program's final release of the control: no handler is called after it.
standIn.Dispose();
Console.WriteLine("Control released");
for (int i = 1; i < handles.Length; i++)
{
    standIn.Disconnect(handles[i]);
}
