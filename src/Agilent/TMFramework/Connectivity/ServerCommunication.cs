/*
 * Runs the server side of the named pipe: a background thread creates pipe instances, waits for
 * each client, and wraps it in a ServerConnection that shares the quit event and the
 * incoming-message delegate. SendMessage writes to every live connection under m_lockObj and drops
 * those whose send fails, or holds one message until the first client arrives. Initialize must be
 * called first, and it blocks until the listener has created its first pipe or given up. Dispose
 * signals quit, and the listener then waits for every connection to close before its thread ends.
 */
using Agilent.TMFramework.Connectivity;
using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Connectivity
{
	internal class ServerCommunication : System.IDisposable
	{
		private ManualResetEvent	m_quitEvent;
		private Thread				m_thread;
		private bool				m_communicationBroken;
		private string				m_preClientMessage;
		private CommunicationControl.IncomingMessageDelegate	m_clientMessages;
		private ArrayList			m_clientConnections;
		/// <summary>
		/// Lets Initialize block until the first pipe instance exists so clients can open it; it is
		/// also set on failure, so Initialize returns either way.
		/// </summary>
		private ManualResetEvent	m_threadStarted;
		/// <summary>
		/// Guards m_clientConnections and m_preClientMessage, which the listener thread and
		/// SendMessage callers both touch.
		/// </summary>
		private object				m_lockObj;

		public ServerCommunication()
		{
			m_quitEvent = null;
			m_thread = null;
			m_communicationBroken = false;
			m_preClientMessage = null;
			m_clientMessages = null;
			m_clientConnections = null;
			m_threadStarted = null;
			m_lockObj = new object();
		}

		/// <summary>
		/// Starts the thread that listens for clients and returns once the pipe is open.
		/// </summary>
		public void Initialize(CommunicationControl.IncomingMessageDelegate receiver)
		{
			m_clientMessages = receiver;
			m_clientConnections = new ArrayList();
			m_quitEvent = new ManualResetEvent(false);
			m_threadStarted = new ManualResetEvent(false);
			m_thread = new Thread(ListenForClients);
			m_thread.Start();
			m_threadStarted.WaitOne();
		}

		/// <summary>
		/// Opens one pipe instance after another and hands each connected one to a ServerConnection,
		/// until quit or until a pipe can't be created or connected.
		/// </summary>
		private unsafe void ListenForClients()
		{
			sbyte* name;
			Module.MarshalString(CommunicationControl.PIPENAME, &name);
			for (;;)
			{
				void* hPipe = Module.CreateNamedPipeA(name,
					0x40000003 /* PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED */,
					6 /* PIPE_TYPE_MESSAGE | PIPE_READMODE_MESSAGE | PIPE_WAIT */,
					255 /* PIPE_UNLIMITED_INSTANCES */,
					CommunicationControl.BUFSIZE, CommunicationControl.BUFSIZE,
					5000 /* ms a client's WaitNamedPipe waits for a free instance */, null);
				// Failing to create an instance ends listening, and after the loop this marks
				// communication as broken.
				if (hPipe == (void*)-1 /* INVALID_HANDLE_VALUE */)
					break;
				// Setting it again on later passes has no effect, since a manual-reset event stays
				// set.
				m_threadStarted.Set();
				int error;
				using (ManualResetEvent connected = new ManualResetEvent(false))
				{
					_OVERLAPPED ov = new _OVERLAPPED();
					ov.hEvent = connected.SafeWaitHandle.DangerousGetHandle().ToPointer();
					uint count = 0;
					error = CommunicationControl.WaitForIo(Module.ConnectNamedPipe(hPipe, &ov), hPipe, &ov, m_quitEvent, &count);
				}
				// ERROR_PIPE_CONNECTED means the client connected before ConnectNamedPipe was
				// called, so it counts as success.
				if (m_quitEvent.WaitOne(0) || (error != 0 && error != 535 /* ERROR_PIPE_CONNECTED */))
				{
					Module.CloseHandle(hPipe);
					break;
				}
				ServerConnection connection = new ServerConnection(hPipe, m_quitEvent, m_clientMessages);
				connection.Start();
				connection.WaitUntilStarted();
				lock (m_lockObj)
				{
					m_clientConnections.Add(connection);
					// A message sent while no client was connected goes to the first client to
					// connect.
					if (m_preClientMessage != null)
					{
						connection.SendMessage(m_preClientMessage);
						m_preClientMessage = null;
					}
				}
			}
			Marshal.FreeHGlobal((IntPtr)name);
			if (m_quitEvent.WaitOne(0))
				WaitForConnectionsClosed();
			else
			{
				m_communicationBroken = true;
				m_threadStarted.Set();
			}
		}

		public void SendMessage(string message)
		{
			lock(m_lockObj)
			{
				// With no clients only the latest message is kept.
				if (m_clientConnections.Count == 0)
				{
					Debug.Assert(m_preClientMessage == null);
					m_preClientMessage = message;
				}
				else
				{
					int i;
					m_preClientMessage = null;
					ServerConnection[] removedConnections = new ServerConnection[m_clientConnections.Count];
					ServerConnection con = null;
					// tolerate connections breaking.
					for (i = 0; i < m_clientConnections.Count; ++i)
					{
						con = (ServerConnection)m_clientConnections[i];
						if (!con.SendMessage(message))
							removedConnections[i] = con;
						else
							removedConnections[i] = null;
					}
					// Removal waits until the send loop ends so the indices stay valid; with three
					// connections where the second fails, the array is [null, c2, null] and only
					// c2 is removed.
					for (i = 0; i < removedConnections.Length; ++i)
					{
						if (removedConnections[i] != null)
							m_clientConnections.Remove(removedConnections[i]);
					}
				}
			}
		}

		public bool CommunicationBroken
		{
			get
			{
				return m_communicationBroken;
			}
		}

		private void Dispose(bool Disposing)
		{
			// A second Dispose finds m_quitEvent null and skips the shutdown.
			if (!(null == m_quitEvent))
			{
				if (Disposing)
				{
					m_quitEvent.Set();
					// Join returns only after ListenForClients has waited for every connection to
					// close.
					m_thread.Join();
				}
				m_quitEvent.Close();
				m_quitEvent = null;
			}
			m_thread = null;
			if (Disposing)
			{
				GC.SuppressFinalize(this);
			}

        
		}

		public virtual void Dispose()
		{
			Dispose(true);
		}

		private void WaitForConnectionsClosed()
		{
			int i = 0;
			if (0 < m_clientConnections.Count)
			{
				do
				{
					((ServerConnection)m_clientConnections[i]).WaitUntilClosed();
					i++;
				}
				while(i < m_clientConnections.Count);
			}
		}

		private bool CheckInvariantCondition()
		{
			return true;
		}
	}
}
