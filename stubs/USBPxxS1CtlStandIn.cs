// A plain stand-in of the USBPxxS1 ActiveX control, a device's COM server, as .NET's COM interop presents
// it to a program. The control and COM can't be had here, so this class takes the control's part (its
// connection point and its modules) and the runtime's part (handing the events on to the event provider).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace USBPxxS1COMLib
{
    public sealed class USBPxxS1CtlStandIn : USBPxxS1Ctl, IConnectionPointContainer, IConnectionPoint, IDisposable
    {
        private readonly Dictionary<int, object> m_sinks = new Dictionary<int, object>();
        private readonly Dictionary<int, Dictionary<int, object>> m_modules = new Dictionary<int, Dictionary<int, object>>();
        private int m_lastCookie;
        private _IUSBPxxS1CtlEvents_Event m_provider;

        /// <summary>Plugs in a module and calls DeviceConnected on every advised sink.</summary>
        public void Connect(int handle)
        {
            m_modules[handle] = new Dictionary<int, object>();
            foreach (_IUSBPxxS1CtlEvents sink in new List<object>(m_sinks.Values))
            {
                sink.DeviceConnected(handle);
            }
        }

        /// <summary>Unplugs a module and calls DeviceDisconnected on every advised sink.</summary>
        public void Disconnect(int handle)
        {
            m_modules.Remove(handle);
            foreach (_IUSBPxxS1CtlEvents sink in new List<object>(m_sinks.Values))
            {
                sink.DeviceDisconnected(handle);
            }
        }

        public void USBPxxS1Command(int Handle, int CmdID, ref object DataInPtr, out object DataOutPtr)
        {
            if (!m_modules.TryGetValue(Handle, out Dictionary<int, object> kept))
            {
                throw new COMException("No module is plugged in under handle " + Handle + ".", unchecked((int)0x80070006));
            }
            if (DataInPtr != null)
            {
                kept[CmdID] = DataInPtr;
            }
            kept.TryGetValue(CmdID, out DataOutPtr);
        }

        event _IUSBPxxS1CtlEvents_DeviceConnectedEventHandler _IUSBPxxS1CtlEvents_Event.DeviceConnected
        {
            add { Provider().DeviceConnected += value; }
            remove { Provider().DeviceConnected -= value; }
        }

        event _IUSBPxxS1CtlEvents_DeviceDisconnectedEventHandler _IUSBPxxS1CtlEvents_Event.DeviceDisconnected
        {
            add { Provider().DeviceDisconnected += value; }
            remove { Provider().DeviceDisconnected -= value; }
        }

        // As the runtime does: the provider named by the ComEventInterface attribute, created once.
        private _IUSBPxxS1CtlEvents_Event Provider()
        {
            if (m_provider == null)
            {
                Type type = typeof(_IUSBPxxS1CtlEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider;
                m_provider = (_IUSBPxxS1CtlEvents_Event)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this }, null);
            }
            return m_provider;
        }

        /// <summary>Stands for the program's final release of the control.</summary>
        public void Dispose()
        {
            ((IDisposable)m_provider)?.Dispose();
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(_IUSBPxxS1CtlEvents).GUID)
            {
                throw new COMException("No connection point for " + riid + ".", unchecked((int)0x80040200));
            }
            ppCP = this;
        }

        public void Advise(object pUnkSink, out int pdwCookie)
        {
            pdwCookie = ++m_lastCookie;
            m_sinks[pdwCookie] = pUnkSink;
        }

        public void Unadvise(int dwCookie)
        {
            m_sinks.Remove(dwCookie);
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();
        public void GetConnectionInterface(out Guid pIID) => throw new NotImplementedException();
        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => throw new NotImplementedException();
        public void EnumConnections(out IEnumConnections ppEnum) => throw new NotImplementedException();
    }
}
