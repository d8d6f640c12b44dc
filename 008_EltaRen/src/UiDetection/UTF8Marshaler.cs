/*
 * Custom marshaler that converts between managed strings and zero-terminated UTF-8 native buffers,
 * for interop declarations that name it as their marshaler. Outgoing strings are copied into
 * AllocHGlobal memory, which CleanUpNativeData releases with FreeHGlobal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace UiDetection
{
    class UTF8Marshaler : ICustomMarshaler
    {
        static UTF8Marshaler instance = new UTF8Marshaler();

        public void CleanUpManagedData(object managedObj)
        {
            // Nothing to do since all data can be garbage collected.
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            Marshal.FreeHGlobal(pNativeData);
        }

        public int GetNativeDataSize()
        {
            // Not a value type, so return -1.
            return -1;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
                return IntPtr.Zero;

            // Only strings are supported, and any other type throws.
            if (!(managedObj is string))
                throw new InvalidOperationException();

            byte[] strbuf = Encoding.UTF8.GetBytes(managedObj as string);
            // One extra byte holds the terminator, so "abc" takes 4 bytes.
            IntPtr buffer = Marshal.AllocHGlobal(strbuf.Length + 1);
            Marshal.Copy(strbuf, 0, buffer, strbuf.Length);

            // write the terminating zero
            Marshal.WriteByte(buffer, strbuf.Length, 0);
            return buffer;
        }

        public Object MarshalNativeToManaged(IntPtr pNativeData)
        {
            if (pNativeData == IntPtr.Zero)
                return null;

            List<byte> bytearr = new List<byte>();
            int offset = 0;
            // Collects bytes up to the first zero, so the terminator is not part of the decoded
            // text.
            do
            {
                byte readbyte = Marshal.ReadByte(pNativeData, offset);
                if (readbyte == 0)
                    break;

                bytearr.Add(readbyte);
                offset++;

            } while (true);

            return Encoding.UTF8.GetString(bytearr.ToArray(), 0, bytearr.Count);
        }

        /// <summary>
        /// The cookie is ignored, and every call returns the same shared instance.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }
    }
}
