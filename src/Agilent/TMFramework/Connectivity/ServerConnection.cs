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
        public bool ConnectionBroken { get { return m_brokenConnection; } }
        /// <summary>
        /// Check that the object is in a valid state
        /// </summary>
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
        }
        public void WaitUntilStarted()
        {
            // Blocks with no timeout until the started event is set; it is created unset here, so
            // this returns only once the worker signals it.
            m_startedEvent.WaitOne();
        }   
        /// <summary>
        /// Start the thread that listens to the client
        /// </summary>
        public void Start()
        {
            m_thread = new Thread(ReceiveMessages);
            m_thread.Start();
        }
        /// <summary>
        /// Write one message to the client; false when the connection is broken
        /// </summary>
        public unsafe bool SendMessage(string message)
        {
            if (m_brokenConnection)
                return false;
            m_writeEvent.WaitOne();
            sbyte* data;
            int error;
            Module.MarshalString(message, &data);
            using (ManualResetEvent written = new ManualResetEvent(false))
            {
                _OVERLAPPED ov = new _OVERLAPPED();
                ov.hEvent = written.SafeWaitHandle.DangerousGetHandle().ToPointer();
                uint count = 0;
                error = CommunicationControl.WaitForIo(Module.WriteFile(m_hPipe, data, (uint)Module.lstrlenA(data), &count, &ov), m_hPipe, &ov, m_quitEvent, &count);
            }
            Marshal.FreeHGlobal((IntPtr)data);
            if (error != 0)
                m_brokenConnection = true;
            return !m_brokenConnection;
        }
        /// <summary>
        /// Hand each message from the client to the listener until quit or until the client goes away
        /// </summary>
        private unsafe void ReceiveMessages()
        {
            m_writeEvent.Set();
            m_startedEvent.Set();
            string message;
            while ((message = CommunicationControl.ReadMessage(m_hPipe, m_quitEvent)) != null)
                m_clientListener(message);
            if (!m_quitEvent.WaitOne(0))
                m_brokenConnection = true;
            Module.DisconnectNamedPipe(m_hPipe);
            Module.CloseHandle(m_hPipe);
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
