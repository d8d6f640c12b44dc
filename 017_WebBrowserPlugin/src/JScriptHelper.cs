using System;
using System.Reflection;
using mshtml;

namespace WebBrowserPlugin
{
    /// <summary>Functions of an Internet Explorer page's script, through its script object.</summary>
    static class JScriptHelper
    {
        /// <summary>Whether the page's script has a global of the name.</summary>
        public static bool QueryScriptMethod(IHTMLDocument2 doc, string name)
        {
            try
            {
                return Invoke(doc.Script, name, BindingFlags.GetProperty, null) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Runs code in the page; false with the error's text when it fails.</summary>
        public static bool ExecScript(IHTMLDocument2 doc, string code, out string error)
        {
            error = null;
            try
            {
                ((IHTMLWindow2)doc.Script).execScript(code, "JScript");
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        public static object InvokeScriptMethod(IHTMLDocument2 doc, string name, object[] args)
        {
            return Invoke(doc.Script, name, BindingFlags.InvokeMethod, args);
        }

        /// <summary>Late-bound, by the script object's own binding where it has one (IReflect), else by its type's.</summary>
        static object Invoke(object script, string name, BindingFlags flags, object[] args)
        {
            return (script as IReflect ?? script.GetType()).InvokeMember(name, flags, null, script, args, null, null, null);
        }
    }
}
