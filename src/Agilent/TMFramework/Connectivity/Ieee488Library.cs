/*
 * Owns a loaded native library handle and four stdcall entry points into it, all null after
 * construction; Dispose frees the library and clears every pointer.
 */
using Agilent.TMFramework.Connectivity;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Agilent.TMFramework.Connectivity
{
	internal unsafe partial class Ieee488Library : System.IDisposable
	{
		public const int EDVR = 0;
		private HINSTANCE__* m_library;
		private int m_disposeCounter;

		public const int IbaEOSchar = 15;

		// Entry points of the 488 library held in m_library.
		private delegate* unmanaged[Stdcall]<int, int, int*, int> ibask;
		private delegate* unmanaged[Stdcall]<int> ThreadIbsta;
		private delegate* unmanaged[Stdcall]<sbyte*, int> ibfindA;
		private delegate* unmanaged[Stdcall]<int, int, int> ibonl;

		public Ieee488Library()
		{
			m_disposeCounter = 0;
			m_library = null;
			ibask = null;
			ThreadIbsta = null;
			ibfindA = null;
			ibonl = null;
		}

		public void Dispose(bool disposing)
		{
			// Interlocked.Increment lets only the first Dispose call, from any thread, free the
			// library; later calls get 2 or more and do nothing.
			if (Interlocked.Increment(ref m_disposeCounter) == 1)
			{
				if (m_library != null)
				{
					Module.FreeLibrary(m_library);
				}
				// Pointers into the freed library are cleared so none of them can be called
				// afterwards.
				m_library = null;
				ibask = null;
				ThreadIbsta = null;
				ibfindA = null;
				ibonl = null;
				if(disposing)
				{
					GC.SuppressFinalize(this);
				}
			}
		}

		public virtual void Dispose()
		{
			Dispose(true);
		}

	}
}
