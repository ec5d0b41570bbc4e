using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// Manage one connection to server
    /// </summary>
    internal class ServerConnection
    {
       /// <summary>
       /// Constructor
       /// </summary>
        public unsafe ServerConnection(void* hPipe, ManualResetEvent quitEvent, CommunicationControl.IncomingMessageDelegate clientListener)
        {
            m_hPipe = hPipe;
            // The quit event is shared with the caller, which owns it and signals it to stop this
            // connection.
            m_quitEvent = quitEvent;
            // Created unset, so writers wait until the connection marks itself ready to write.
            m_writeEvent = new ManualResetEvent(false);
            m_brokenConnection = false;
            m_thread = null;
            m_startedEvent = new ManualResetEvent(false);
            m_clientListener = clientListener;
        }
        /// <summary>
        /// Is the connection to client connection broken?;
        /// </summary>
        public bool ConnectionBroken { [return: MarshalAs(UnmanagedType.U1)] get { return m_brokenConnection; } }
        /// <summary>
        /// Check that the object is in a valid state
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CheckInvariantCondition()
        {
            // Always reports a valid state; no condition is tested.
            return true;
        }
        /// <summary>
        /// Wait until the thread running this object has stopped running
        /// </summary>
        public void WaitUntilClosed()
        {
            // Join throws if the worker thread was never assigned, so only call this after the
            // thread has been created and started; it blocks with no timeout.
            m_thread.Join();
            System.Threading.ThreadState state = m_thread.ThreadState;
        }
        public void WaitUntilStarted()
        {
            // Blocks with no timeout until the started event is set; it is created unset here, so
            // this returns only once the worker signals it.
            m_startedEvent.WaitOne();
        }   
        //Pipe handle to listen/write to client
        private unsafe void* m_hPipe;
        //Event signaling quit
        private ManualResetEvent m_quitEvent;
        //Event signaling ready to write
        private ManualResetEvent m_writeEvent;
        //Is the connection broken?
        private bool m_brokenConnection;
        //The thread object
        private Thread m_thread;
        //The event signalling the thread has started
        private ManualResetEvent m_startedEvent;
        //Delegate for client listener
        private CommunicationControl.IncomingMessageDelegate m_clientListener;
    
    }
}
