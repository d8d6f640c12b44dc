using System;
using System.Runtime.InteropServices;

namespace WebBrowserPlugin
{
    /// <summary>COM IServiceProvider: asks an object for a service it offers (IE's browser behind its document).</summary>
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IServiceProvider
    {
        void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppvObject);
    }
}
