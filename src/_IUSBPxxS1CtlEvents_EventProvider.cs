/*
 * Bridges .NET event handlers to a COM connection point. Each handler added to DeviceConnected or
 * DeviceDisconnected gets its own sink helper, which is advised on the connection point and kept
 * in a list along with its cookie. The connection point is looked up lazily on the first add, from
 * the container passed to the constructor. It is released when the last helper is removed, or by
 * Finalize or Dispose. Every access to the shared connection point and helper list happens under a
 * lock on the instance.
 */
namespace USBPxxS1COMLib
{

    internal sealed partial class _IUSBPxxS1CtlEvents_EventProvider : _IUSBPxxS1CtlEvents_Event, System.IDisposable
    {

        /// <summary>
        /// Kept for the object's whole life so that Init can look up the connection point again
        /// after an earlier release.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Holds one sink helper per added handler; it is null before the first add and after the
        /// last removal, in step with m_ConnectionPoint.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        private void Init()
        {
            System.Guid eventsIid = typeof(_IUSBPxxS1CtlEvents).GUID;
            // The lookup is keyed by the GUID of the events interface, so the container hands back
            // the point that calls that interface's methods.
            m_ConnectionPointContainer.FindConnectionPoint(ref eventsIid, out m_ConnectionPoint);
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        public event _IUSBPxxS1CtlEvents_DeviceConnectedEventHandler DeviceConnected
        {
            add
            {
                lock (this)
                {
                    if (m_ConnectionPoint == null)
                    {
                        this.Init();
                    }
                    _IUSBPxxS1CtlEvents_SinkHelper helper = new _IUSBPxxS1CtlEvents_SinkHelper();
                    // Advise fills in the helper's cookie, which remove and Finalize later pass to
                    // Unadvise; the helper enters the list only if Advise returns without
                    // throwing.
                    m_ConnectionPoint.Advise(helper, out helper.m_dwCookie);
                    helper.m_DeviceConnectedDelegate = value;
                    m_aEventSinkHelpers.Add(helper);
                }
            }
            remove
            {
                lock (this)
                {
                    if (m_aEventSinkHelpers != null)
                    {
                        // The count is read once; the loop leaves with break right after RemoveAt,
                        // so the shifted indexes are never read.
                        int helperCount = m_aEventSinkHelpers.Count;
                        for (int i = 0; (i < helperCount); i = (i + 1))
                        {
                            _IUSBPxxS1CtlEvents_SinkHelper helper = ((_IUSBPxxS1CtlEvents_SinkHelper)(m_aEventSinkHelpers[i]));
                            // Only the first helper whose delegate equals value is removed, so a
                            // handler added twice needs two removes; helpers made for
                            // DeviceDisconnected have a null field here and are skipped.
                            if (((helper.m_DeviceConnectedDelegate != null) && (helper.m_DeviceConnectedDelegate.Equals(value) == true)))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                // helperCount is the count before removal, so 1 means the list is
                                // now empty; the point is released and both fields are nulled, so
                                // the next add runs Init again.
                                if ((helperCount == 1))
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        public event _IUSBPxxS1CtlEvents_DeviceDisconnectedEventHandler DeviceDisconnected
        {
            add
            {
                lock (this)
                {
                    if (m_ConnectionPoint == null)
                    {
                        this.Init();
                    }
                    _IUSBPxxS1CtlEvents_SinkHelper helper = new _IUSBPxxS1CtlEvents_SinkHelper();
                    m_ConnectionPoint.Advise(helper, out helper.m_dwCookie);
                    helper.m_DeviceDisconnectedDelegate = value;
                    m_aEventSinkHelpers.Add(helper);
                }
            }
            remove
            {
                lock (this)
                {
                    if (m_aEventSinkHelpers != null)
                    {
                        int helperCount = m_aEventSinkHelpers.Count;
                        for (int i = 0; (i < helperCount); i = (i + 1))
                        {
                            _IUSBPxxS1CtlEvents_SinkHelper helper = ((_IUSBPxxS1CtlEvents_SinkHelper)(m_aEventSinkHelpers[i]));
                            // As in DeviceConnected, the first matching helper is removed, and
                            // helpers made for DeviceConnected are skipped.
                            if (((helper.m_DeviceDisconnectedDelegate != null) && (helper.m_DeviceDisconnectedDelegate.Equals(value) == true)))
                            {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                if ((helperCount == 1))
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The container is cast to IConnectionPointContainer, so an object without that interface
        /// makes this constructor throw.
        /// </summary>
        public _IUSBPxxS1CtlEvents_EventProvider(object container)
        {
            m_ConnectionPointContainer = ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container));
        }

        /// <summary>
        /// Unadvises every helper still advised and releases the connection point; lets no
        /// exception out.
        /// </summary>
        public void Finalize()
        {
            try
            {
                lock (this)
                {
                    if (m_ConnectionPoint != null)
                    {
                        foreach (_IUSBPxxS1CtlEvents_SinkHelper helper in m_aEventSinkHelpers)
                        {
                            m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                        }
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                        m_ConnectionPoint = null;
                        m_aEventSinkHelpers = null;
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Runs the same cleanup as Finalize, then SuppressFinalize keeps the garbage collector
        /// from finalizing this object.
        /// </summary>
        public void Dispose()
        {
            this.Finalize();
            System.GC.SuppressFinalize(this);
        }
    }
}
