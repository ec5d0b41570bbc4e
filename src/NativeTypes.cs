using System;

// The Win32 types that Module's imports and Ieee488Library use. The handle types and _ACL are opaque:
// only pointers to them are used.
internal struct HINSTANCE__
{
}

internal struct SC_HANDLE__
{
}

internal struct _ACL
{
}

internal struct _SECURITY_ATTRIBUTES
{
}

internal unsafe struct _OVERLAPPED
{
    public UIntPtr Internal;
    public UIntPtr InternalHigh;
    public uint Offset;
    public uint OffsetHigh;
    public void* hEvent;
}

/// <summary>
/// EXPLICIT_ACCESS_A with its TRUSTEE_A inline.
/// </summary>
internal unsafe struct _EXPLICIT_ACCESS_A
{
    public uint grfAccessPermissions;
    public int grfAccessMode;
    public uint grfInheritance;
    public void* pMultipleTrustee;
    public int MultipleTrusteeOperation;
    public int TrusteeForm;
    public int TrusteeType;
    public sbyte* ptstrName;
}

/// <summary>
/// Slot for a GCHandle stored as an int by Module's Alloc.../Get.../Free...Handle helpers.
/// </summary>
internal struct WaitEventHandle
{
    public int handle;
}

namespace RAII
{
    internal struct EventHandle
    {
        public int handle;
    }

    internal struct EventCloser
    {
        public int handle;
    }
}
