using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Pelroria.RP1210.Communication
{
    /// <summary>
    /// Owns one native library handle at a time; loading again releases the previous library first.
    /// </summary>
    public class UnmanagedDllLoader : IDisposable
    {
        private SafeDllHandle _handle;

        public UnmanagedDllLoader(string strPath)
        {
            Load(strPath);
        }

        /// <summary>
        /// The finalizer passes true and so closes the safe handle from the finalizer thread as
        /// well.
        /// </summary>
        ~UnmanagedDllLoader()
        {
            Dispose(true);
        }

        public void Load(string strPath)
        {
            if (string.IsNullOrEmpty(strPath))
            {
                throw new ArgumentNullException("strPath");
            }

            // Unloading before loading keeps a second Load from leaking the first handle.
            Unload();

            var hLibrary = NativeWin32Methods.LoadLibraryW(strPath);
            // The handle is wrapped before the check so an invalid result is still owned and
            // released by Unload.
            _handle = new SafeDllHandle(hLibrary, true);

            if (_handle.IsInvalid)
            {
                // Reports the Win32 error code, e.g. 126 when the module is not found.
                throw new Win32Exception(NativeWin32Methods.GetLastError());
            }
        }

        public void Unload()
        {
            if (_handle == null)
                return;
            _handle.Close();
            // Clearing the field makes IsLoaded return false and lets Unload be called repeatedly.
            _handle = null;
        }

        public bool IsLoaded()
        {
            if (_handle != null)
            {
                return !_handle.IsInvalid;
            }
            return false;
        }

        /// <summary>
        /// This function uses the native GetProcAddress function to get a function pointer and converts it to the 
        /// delegate type so it can be called strongly typed.
        /// </summary>
        public TDelegate GetDelegateForFunction<TDelegate>(string functionName) where TDelegate : class
        {
            IntPtr pAddressOfFunctionToCall = IntPtr.Zero;

            // Returns null, not an exception, when no library is loaded or the export is not
            // found.
            TDelegate t = default(TDelegate);

            if (IsLoaded())
            {
                pAddressOfFunctionToCall = NativeWin32Methods.GetProcAddress(_handle.DangerousGetHandle(), functionName);
            }

            if (pAddressOfFunctionToCall != IntPtr.Zero)
            {
                t = Marshal.GetDelegateForFunctionPointer(
                    pAddressOfFunctionToCall,
                    typeof(TDelegate)) as TDelegate;
            }
            return t;
        }

        /// <summary>
        /// Get the GetProcAddress from the safe handle, this can be used to get function
        /// pointers which you then wrap in a delegate to call.
        /// </summary>
        public IntPtr GetProcAddress(string strFunctionName)
        {
            if (IsLoaded())
            {
                return NativeWin32Methods.GetProcAddress(_handle.DangerousGetHandle(), strFunctionName);
            }
            // Unlike GetDelegateForFunction, this throws when nothing is loaded.
            throw new InvalidOperationException();
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Unload();
            }
        }
    }
}
