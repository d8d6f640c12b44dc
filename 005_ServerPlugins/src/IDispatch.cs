using System;
using System.Runtime.InteropServices;

namespace ServerPlugins
{
    /// <summary>COM IDispatch, as far as GetIDsOfNames (the slots before it keep the vtable order).</summary>
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDispatch
    {
        int GetTypeInfoCount();
        IntPtr GetTypeInfo(int iTInfo, int lcid);
        void GetIDsOfNames(ref Guid riid, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr)] string[] rgszNames,
            int cNames, int lcid, [MarshalAs(UnmanagedType.LPArray)] int[] rgDispId);
    }
}
