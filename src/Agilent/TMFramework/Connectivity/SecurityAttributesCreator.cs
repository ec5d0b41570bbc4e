using Agilent.TMFramework.Connectivity;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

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

		/// <summary>
		/// Replaces the handle's DACL with two entries: serviceRights for SYSTEM, the account a
		/// service runs as, and everyoneRights for EVERYONE.
		/// </summary>
		private static unsafe void SetServiceSecurityAttributesForHandle(void* handle, uint serviceRights, uint everyoneRights)
		{
			_EXPLICIT_ACCESS_A* entries = stackalloc _EXPLICIT_ACCESS_A[2];
			sbyte* service;
			sbyte* everyone;
			_ACL* acl = null;
			Module.MarshalString("SYSTEM", &service);
			Module.MarshalString("EVERYONE", &everyone);
			Module.BuildExplicitAccessWithNameA(&entries[0], service, serviceRights, 1 /* GRANT_ACCESS */, 0 /* NO_INHERITANCE */);
			Module.BuildExplicitAccessWithNameA(&entries[1], everyone, everyoneRights, 1 /* GRANT_ACCESS */, 0 /* NO_INHERITANCE */);
			uint error = Module.SetEntriesInAclA(2, entries, null, &acl);
			Marshal.FreeHGlobal((IntPtr)service);
			Marshal.FreeHGlobal((IntPtr)everyone);
			if (error != 0)
				throw new Win32Exception((int)error);
			error = Module.SetSecurityInfo(handle, 6 /* SE_KERNEL_OBJECT */, 4 /* DACL_SECURITY_INFORMATION */, null, null, acl, null);
			Module.LocalFree(acl);
			if (error != 0)
				throw new Win32Exception((int)error);
		}
	}
}
