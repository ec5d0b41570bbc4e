using Agilent.TMFramework.Connectivity;
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
	internal partial class ClientConnection : System.IDisposable
	{
		private System.Threading.ManualResetEvent m_quitEvent;
		private System.Threading.ManualResetEvent m_listening;
		private System.Threading.Thread		m_thread;
		private CommunicationControl.IncomingMessageDelegate	m_serverListener;


		/// <summary>
		/// Starts the receiver thread and blocks until it signals that it is listening, so the
		/// caller can send as soon as the constructor returns. If the thread never sets
		/// m_listening, this constructor never returns.
		/// </summary>
		public ClientConnection(CommunicationControl.IncomingMessageDelegate clientListener)
		{
			m_quitEvent = null;
			m_listening = null;
			m_thread = null;

			m_serverListener = clientListener;

			// These events are Tells from foreground client communication class to
			// Background message receiver thread.  Uses "Event" due to multitasking issues.
			// Needed events can't know each other's existence before starting the thread,
			// so they're allocated here.

			// Ask the background thread to transmit it's final state
			m_quitEvent = new ManualResetEvent(false);

			// Wait for the server listen message so sending can begin.
			m_listening = new ManualResetEvent(false);

			m_thread = new Thread(MessageReceiver);
			m_thread.Start();

			// Make sure background thread is successfully listening before sending any messages
			m_listening.WaitOne();
			// The listening event is only needed for this one handshake, so it is closed here and
			// is null for the rest of the object's life.
			m_listening.Close();
			m_listening = null;
		}

		/// <summary>
		/// Opens the server's pipe, sets m_listening, and hands each message from the server to
		/// m_serverListener until quit or until the server goes away. With no server to open it
		/// only sets m_listening.
		/// </summary>
		private unsafe void MessageReceiver()
		{
			sbyte* name;
			void* hPipe = (void*)-1 /* INVALID_HANDLE_VALUE */;
			Module.MarshalString(CommunicationControl.PIPENAME, &name);
			if (Module.WaitNamedPipeA(name, 0 /* NMPWAIT_USE_DEFAULT_WAIT */) != 0)
				hPipe = Module.CreateFileA(name, 0xC0000000 /* GENERIC_READ | GENERIC_WRITE */, 0, null,
					3 /* OPEN_EXISTING */, 0x40000000 /* FILE_FLAG_OVERLAPPED */, null);
			Marshal.FreeHGlobal((IntPtr)name);
			if (hPipe != (void*)-1)
			{
				uint mode = 2 /* PIPE_READMODE_MESSAGE */;
				Module.SetNamedPipeHandleState(hPipe, &mode, null, null);
			}
			m_listening.Set();
			if (hPipe == (void*)-1)
				return;
			string message;
			while ((message = CommunicationControl.ReadMessage(hPipe, m_quitEvent)) != null)
				m_serverListener(message);
			Module.CloseHandle(hPipe);
		}

		/// <summary>
		/// Only the managed path does any work. A second call finds m_serverListener null and does
		/// nothing.
		/// </summary>
		private void Dispose(bool Disposing)
		{
			if (Disposing)
			{
				if (m_serverListener != null)
				{
					if(null != m_thread && m_thread.IsAlive)
					{
						// Shut down the client receiver.
						// After the otherwise possible blocking operation is satisfied
						// this will kill the background thread that's trying to receive messages.
						m_quitEvent.Set();
						// Join must finish before the quit event is closed, because the receiver
						// thread may still be waiting on it.
						m_thread.Join();
						m_quitEvent.Close();
						m_quitEvent = null;
						m_thread = null;
					}
					m_serverListener = null;
					System.GC.SuppressFinalize(this);
				}
			}
		}

		public virtual void Dispose()
		{
			Dispose(true);
		}
		private bool CheckInvariantCondition()
		{
			return true;
		}
	}
}
