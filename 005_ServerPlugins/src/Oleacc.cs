using System;
using System.Runtime.InteropServices;

namespace ServerPlugins
{
    static class Oleacc
    {
        [DllImport("oleacc.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public static extern void ObjectFromLresult(IntPtr lResult, ref Guid riid, int wParam, [MarshalAs(UnmanagedType.IUnknown)] ref object ppvObject);
    }
}
