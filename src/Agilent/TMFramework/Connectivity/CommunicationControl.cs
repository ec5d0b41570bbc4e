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
		internal const string PIPENAME = @"\\.\pipe\CommunicationControl";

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
				m_server.SendMessage(message);
			}
		}

		private void Dispose(bool Disposing)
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
		}

		public virtual void Dispose()
		{
			Dispose(true);
		}

		private void MessageStub(string message)
		{
			// do nothing - in C#, can't handle a non-instance delegate for callback
		}

		/// <summary>
		/// Reads one whole message from the pipe, in pieces of BUFSIZE. Returns null when quitEvent
		/// is set or the read fails.
		/// </summary>
		internal static unsafe string ReadMessage(void* hPipe, ManualResetEvent quitEvent)
		{
			byte* buffer = stackalloc byte[BUFSIZE];
			string message = "";
			int error;
			do
			{
				uint read = 0;
				using (ManualResetEvent readEvent = new ManualResetEvent(false))
				{
					_OVERLAPPED ov = new _OVERLAPPED();
					ov.hEvent = readEvent.SafeWaitHandle.DangerousGetHandle().ToPointer();
					error = WaitForIo(Module.ReadFile(hPipe, buffer, BUFSIZE, &read, &ov), hPipe, &ov, quitEvent, &read);
				}
				if (error != 0 && error != 234 /* ERROR_MORE_DATA */)
					return null;
				message += Marshal.PtrToStringAnsi((IntPtr)buffer, (int)read);
			}
			while (error != 0);
			return message;
		}

		/// <summary>
		/// Ends an overlapped operation on hPipe that returned result: waits until it completes or
		/// quitEvent is set, which cancels it. Returns 0 when it succeeded, else the Win32 error.
		/// </summary>
		internal static unsafe int WaitForIo(int result, void* hPipe, _OVERLAPPED* ov, ManualResetEvent quitEvent, uint* transferred)
		{
			int error = result == 0 ? Marshal.GetLastWin32Error() : 0;
			// A read that ends before its message does completes with ERROR_MORE_DATA.
			if (error != 0 && error != 997 /* ERROR_IO_PENDING */ && error != 234 /* ERROR_MORE_DATA */)
				return error;
			void** handles = stackalloc void*[2];
			handles[0] = quitEvent.SafeWaitHandle.DangerousGetHandle().ToPointer();
			handles[1] = ov->hEvent;
			if (Module.WaitForMultipleObjects(2, handles, 0, 0xFFFFFFFF /* INFINITE */) == 0)
				Module.CancelIo(hPipe);
			// Waits for the cancelled operation too, since ov lies on the caller's stack.
			if (Module.GetOverlappedResult(hPipe, ov, transferred, 1) == 0)
				return Marshal.GetLastWin32Error();
			return 0;
		}
	}
}
