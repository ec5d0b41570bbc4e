/*
 * Checks that SetServiceSecurityAttributesForSemaphore gives a live semaphore an access list for
 * Everyone and LocalSystem, and that a zero handle raises a Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Threading;
using Agilent.TMFramework.Connectivity;
using Xunit;

[SupportedOSPlatform("windows")]
public class SecurityAttributesCreatorTests
{
    [Fact]
    public void SemaphoreIsOpenToSystemAndEveryone()
    {
        using Semaphore semaphore = new Semaphore(0, 1);
        SecurityAttributesCreator.SetServiceSecurityAttributesForSemaphore(semaphore.SafeWaitHandle.DangerousGetHandle());
        // The SDDL is read back from the semaphore itself: WD is Everyone and SY is LocalSystem,
        // each allowed the same mask, with no other entries.
        Assert.Equal("D:(A;;0xc01f0003;;;WD)(A;;0xc01f0003;;;SY)",
            semaphore.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access));
    }

    [Fact]
    public void NoHandleThrows()
    {
        Assert.Throws<Win32Exception>(() => SecurityAttributesCreator.SetServiceSecurityAttributesForSemaphore(IntPtr.Zero));
    }
}
