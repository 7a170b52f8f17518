using System;
using System.Collections.Generic;
using USBPxxS1COMLib;
using Xunit;

public class ControlTests
{
    private readonly USBPxxS1CtlStandIn standIn = new USBPxxS1CtlStandIn();
    private readonly List<string> calls = new List<string>();

    private USBPxxS1Ctl Control => standIn;

    /// <summary>
    /// Each call makes a new delegate, so a handler can only be removed through the same delegate
    /// that was added.
    /// </summary>
    private _IUSBPxxS1CtlEvents_DeviceConnectedEventHandler Connected(string name) => handle => calls.Add(name + " connected " + handle);

    private _IUSBPxxS1CtlEvents_DeviceDisconnectedEventHandler Disconnected(string name) => handle => calls.Add(name + " disconnected " + handle);

    [Fact]
    public void CommandGivesBackWhatTheModuleKept()
    {
        // The module must be plugged in first, or the command throws a COMException.
        standIn.Connect(4);
        object dataIn = 42, none = null;
        Control.USBPxxS1Command(4, 9, ref dataIn, out object dataOut);
        // A null input stores nothing, so this reads back the 42 kept under command 9.
        Control.USBPxxS1Command(4, 9, ref none, out dataOut);
        Assert.Equal(42, dataOut);
    }

    [Fact]
    public void DeviceConnectedHandlerGetsTheHandle()
    {
        Control.DeviceConnected += Connected("a");
        standIn.Connect(5);
        Assert.Equal(new[] { "a connected 5" }, calls);
    }

    [Fact]
    public void DeviceDisconnectedHandlerGetsTheHandleAndTheOtherIsNotCalled()
    {
        Control.DeviceConnected += Connected("a");
        Control.DeviceDisconnected += Disconnected("b");
        // Handle 6 was never connected, but Disconnect still notifies every sink.
        standIn.Disconnect(6);
        Assert.Equal(new[] { "b disconnected 6" }, calls);
    }

    [Fact]
    public void RemovedHandlerIsNoLongerCalledWhileAnotherStays()
    {
        var a = Disconnected("a");
        Control.DeviceDisconnected += a;
        Control.DeviceDisconnected += Disconnected("b");
        Control.DeviceDisconnected -= a;
        standIn.Disconnect(7);
        Assert.Equal(new[] { "b disconnected 7" }, calls);
    }

    [Fact]
    public void NoHandlerIsCalledAfterTheControlIsReleased()
    {
        Control.DeviceConnected += Connected("a");
        Control.DeviceDisconnected += Disconnected("b");
        standIn.Dispose();
        standIn.Connect(8);
        standIn.Disconnect(8);
        Assert.Empty(calls);
    }

    [Fact]
    public void HandlerAddedTwiceIsCalledTwiceAndNeedsTwoRemoves()
    {
        var a = Connected("a");
        Control.DeviceConnected += a;
        Control.DeviceConnected += a;
        Control.DeviceConnected += Connected("b");
        standIn.Connect(1);
        Control.DeviceConnected -= a;
        standIn.Connect(2);
        Control.DeviceConnected -= a;
        standIn.Connect(3);
        // Both copies of a run on 1, one on 2 and none on 3, while b runs every time.
        Assert.Equal(new[] { "a connected 1", "a connected 1", "b connected 1", "a connected 2", "b connected 2", "b connected 3" }, calls);
    }

    [Fact]
    public void RemovingAHandlerNeverAddedDoesNothing()
    {
        Control.DeviceConnected -= Connected("x");
        Control.DeviceConnected += Connected("a");
        Control.DeviceDisconnected += Disconnected("b");
        Control.DeviceConnected -= Connected("x");
        Control.DeviceDisconnected -= Disconnected("x");
        standIn.Connect(1);
        standIn.Disconnect(1);
        Assert.Equal(new[] { "a connected 1", "b disconnected 1" }, calls);
    }

    [Fact]
    public void RemovingTheLastHandlerUnadvisesItsHelper()
    {
        var a = Connected("a");
        Control.DeviceConnected += a;
        // Off Windows the runtime refuses to release the connection point: there is no COM.
        Assert.Throws<PlatformNotSupportedException>(() => Control.DeviceConnected -= a);
        standIn.Connect(1);
        Control.DeviceConnected += Connected("b");
        standIn.Connect(2);
        Assert.Equal(new[] { "b connected 2" }, calls);
    }
}
