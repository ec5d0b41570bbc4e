using Agilent.TMFramework.Connectivity;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Agilent.TMFramework.Connectivity
{
	/// <summary>
	/// Wraps either the server side or the client side of the pipe link, chosen once at
	/// construction. The other side stays null.
	/// </summary>
	public class CommunicationControl : System.IDisposable
	{
		internal const int BUFSIZE = 1000;

		private ServerCommunication m_server;
		private ClientConnection m_client;
		private object m_lockObj;
		private int m_disposeCounter;

		public enum ConnectType
		{
			Server = 0,
			Client,
		}

		public delegate void IncomingMessageDelegate(string message);

		public CommunicationControl(ConnectType type, IncomingMessageDelegate messageReceiver)
		{
			m_server = null;
			m_client = null;
			m_lockObj = new object();
			m_disposeCounter = 0;
			if (type == ConnectType.Server)
			{
				m_server = new ServerCommunication();
				m_server.Initialize(messageReceiver);
			}
			else
			{
				m_client = new ClientConnection(messageReceiver);
			}
		}

		/// <summary>
		/// Only valid for a Server instance; for a Client, m_server is null here.
		/// </summary>
		public  void WriteToClients(string message)
		{
			lock (m_lockObj)
			{
				m_server.SendMessageA(message);
			}
		}

		private void Dispose(
			[MarshalAs(UnmanagedType.U1)] bool Disposing
		)
		{
			// The counter lets only the first Dispose call do the teardown, even when calls race
			// on several threads. Later calls only bump the counter.
			if (Interlocked.Increment(ref m_disposeCounter) == 1)
			{
			if (Disposing)
			{
				// Taking the same lock as WriteToClients means the server is never disposed in the
				// middle of a send.
				lock (m_lockObj)
				{
					if (m_server != null)
						m_server.Dispose();
					else if (m_client != null)
						m_client.Dispose();
					GC.SuppressFinalize(this);
				}
			}
			m_server = null;
			m_client = null;
			}
			return ;
		}

		public virtual void Dispose()
		{
			Dispose(true);
		}

		private void MessageStub(string message)
		{
			// do nothing - in C#, can't handle a non-instance delegate for callback
		}
	}
}
