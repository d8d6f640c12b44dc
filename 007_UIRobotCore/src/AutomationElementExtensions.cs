/*
 * Two value types describe how to find a UI control: by type, automation id, name, text and index
 * among siblings. ToString renders each as "Type:autoId=…;name=…;index=…" and leaves text out. One
 * keys on an accessibility role, the other on a UI Automation control type id.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Text;
using Accessibility;
using Newtonsoft.Json;

namespace UIRobotCore
{
    internal struct ControlDescription
    {
        public object role;
        public string autoId;
        public string name;
        public string text;
        public int index;

        public override string ToString()
        {
            // role must hold a boxed AccRoles or its underlying integer, or the cast throws; an
            // undefined role gives no name, so the string starts at the colon.
            StringBuilder sb = new StringBuilder(Enum.GetName(typeof(AccRoles), (AccRoles)role));
            sb.Append(":autoId=");
            sb.Append(autoId);
            sb.Append(";name=");
            sb.Append(name);
            sb.Append(";index=");
            sb.Append(index);
            return sb.ToString();
        }
    }

    internal struct OldControlDescription
    {
        public int cid;
        public string autoId;
        public string name;
        public string text;
        public int index;

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(ControlType.LookupById(cid).ToString());
            sb.Append(":autoId=");
            sb.Append(autoId);
            sb.Append(";name=");
            sb.Append(name);
            sb.Append(";index=");
            sb.Append(index);
            return sb.ToString();
        }

        /// <summary>
        /// Copies the element's current type id, automation id and name; text and index start empty
        /// and zero.
        /// </summary>
        public OldControlDescription(AutomationElement element)
        {
            cid = element.Current.ControlType.Id;
            autoId = element.Current.AutomationId;
            name = element.Current.Name;
            text = "";
            index = 0;
        }
    }
}
