using Agilent.TMFramework.Connectivity;
using System;

namespace Agilent.TMFramework.Connectivity
{
	public sealed partial class SecurityAttributesCreator
	{
		private SecurityAttributesCreator()
		{
		}

		// In order to not have to call Win32 here, we just leave it up to the caller
		// to allocate the stupid Semaphore.
		public static unsafe void SetServiceSecurityAttributesForSemaphore(IntPtr hSemaphore)
		{
			// The same access mask value is passed for both rights arguments.
			SetServiceSecurityAttributesForHandle(hSemaphore.ToPointer(), 0xC01F0003u, 0xC01F0003u);
		}
	}
}
