using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace Pelroria.RP1210.Communication
{
     /// <summary>
     /// SafeHandle subclass that wraps an unmanaged DLL module handle.
     /// The handle is expected to have been returned by the Win32 LoadLibrary API.
     /// </summary>
     [SecurityPermissionAttribute(SecurityAction.LinkDemand,UnmanagedCode=true)]
     internal class SafeDllHandle : SafeHandleZeroOrMinusOneIsInvalid
     {
        public SafeDllHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
        {
            // The base class records whether this handle owns the module. Only an owning handle
            // calls ReleaseHandle.
            SetHandle(preexistingHandle);
        }
        protected override bool ReleaseHandle()
        {
            // FreeLibrary returns non-zero on success, and that maps to the bool that SafeHandle
            // expects.
            return (NativeWin32Methods.FreeLibrary(handle) != 0);
        }
     }
}
