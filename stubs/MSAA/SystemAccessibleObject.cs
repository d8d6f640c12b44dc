// Stand-in for the outside MSAA wrapper library (not served): SystemAccessibleObject, AccessibleObjectID
// and AccRoles with only the members the code calls, written over oleacc's IAccessible. Under Mono the
// oleacc calls go to the native stand-in of stubs/native.
using System;
using System.Runtime.InteropServices;

namespace Accessibility
{
    public enum AccessibleObjectID : uint
    {
        OBJID_WINDOW = 0x00000000,
        OBJID_CLIENT = 0xFFFFFFFC,
    }

    /// <summary>The MSAA roles (ROLE_SYSTEM_*), named as selectors write them.</summary>
    public enum AccRoles
    {
        titlebar = 1, menubar, scrollbar, grip, sound, cursor, caret, alert, window, client, menupopup, menuitem,
        tooltip, application, document, pane, chart, dialog, border, grouping, separator, toolbar, statusbar,
        table, columnheader, rowheader, column, row, cell, link, helpballoon, character, list, listitem, outline,
        outlineitem, pagetab, propertypage, indicator, graphic, statictext, text, pushbutton, checkbutton,
        radiobutton, combobox, droplist, progressbar, dial, hotkeyfield, slider, spinbutton, diagram, animation,
        equation, buttondropdown, buttonmenu, buttondropdowngrid, whitespace, pagetablist, clock, splitbutton,
        ipaddress, outlinebutton,
    }

    public class SystemAccessibleObject : IDisposable
    {
        static readonly Guid IID_IAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");

        [DllImport("oleacc.dll")]
        static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint id, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IAccessible acc);

        [DllImport("oleacc.dll")]
        static extern int AccessibleObjectFromPoint(POINT pt, [MarshalAs(UnmanagedType.Interface)] out IAccessible acc, out object childId);

        [DllImport("oleacc.dll")]
        static extern int WindowFromAccessibleObject(IAccessible acc, out IntPtr hwnd);

        [DllImport("oleacc.dll")]
        static extern int AccessibleChildren(IAccessible container, int start, int count, [Out] object[] children, out int obtained);

        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int x, y; }

        public SystemAccessibleObject(IAccessible iacc, int childID)
        {
            IAccessible = iacc ?? throw new ArgumentNullException(nameof(iacc));
            ChildID = childID;
        }

        public static SystemAccessibleObject FromWindow(IntPtr window, AccessibleObjectID objectID)
        {
            Guid iid = IID_IAccessible;
            return AccessibleObjectFromWindow(window, (uint)objectID, ref iid, out IAccessible acc) == 0 && acc != null
                ? new SystemAccessibleObject(acc, 0) : null;
        }

        public static SystemAccessibleObject FromPoint(int x, int y)
        {
            return AccessibleObjectFromPoint(new POINT { x = x, y = y }, out IAccessible acc, out object child) == 0 && acc != null
                ? new SystemAccessibleObject(acc, child is int id ? id : 0) : null;
        }

        public IAccessible IAccessible { get; }

        public int ChildID { get; }

        public string Name => IAccessible.get_accName(ChildID);

        public string Value => IAccessible.get_accValue(ChildID);

        public object Role => IAccessible.get_accRole(ChildID);

        public int RoleIndex => Role is int role ? role : 0;

        public int State => Convert.ToInt32(IAccessible.get_accState(ChildID));

        public IntPtr Window => WindowFromAccessibleObject(IAccessible, out IntPtr hwnd) == 0 ? hwnd : IntPtr.Zero;

        public SystemAccessibleObject Parent
        {
            get
            {
                if (ChildID != 0)
                    return new SystemAccessibleObject(IAccessible, 0);
                return IAccessible.accParent is IAccessible parent ? new SystemAccessibleObject(parent, 0) : null;
            }
        }

        public SystemAccessibleObject[] Children
        {
            get
            {
                if (ChildID != 0)
                    return new SystemAccessibleObject[0];
                var children = new object[IAccessible.accChildCount];
                AccessibleChildren(IAccessible, 0, children.Length, children, out int obtained);
                var result = new SystemAccessibleObject[obtained];
                for (int i = 0; i < obtained; i++)
                {
                    result[i] = children[i] is IAccessible acc
                        ? new SystemAccessibleObject(acc, 0)
                        : new SystemAccessibleObject(IAccessible, Convert.ToInt32(children[i]));
                }
                return result;
            }
        }

        /// <summary>The screen rectangle.</summary>
        public System.Windows.Rect Location
        {
            get
            {
                IAccessible.accLocation(out int left, out int top, out int width, out int height, ChildID);
                return new System.Windows.Rect(left, top, width, height);
            }
        }

        public void DoDefaultAction() => IAccessible.accDoDefaultAction(ChildID);

        /// <summary>The same object: the same IAccessible and child id.</summary>
        public bool QuickEquals(SystemAccessibleObject other) => other != null && ChildID == other.ChildID && ReferenceEquals(IAccessible, other.IAccessible);

        public void Dispose() { }
    }
}
