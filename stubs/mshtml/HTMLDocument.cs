// Stand-in for the HTML objects that Internet Explorer hands out through the mshtml interop: the
// document, window and elements of a page of the stand-in Internet Explorer (stubs/BrowserExtension,
// --ie), each asked over the loopback port it answers on, one line of JSON each way. The page
// computes every answer; a failed request is a COMException, as a failed COM call is.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace mshtml
{
    /// <summary>One tab of the stand-in Internet Explorer (tab 0: the one shown).</summary>
    public sealed class IEPage
    {
        public readonly int Port, Tab;

        public IEPage(int port, int tab)
        {
            Port = port;
            Tab = tab;
        }

        public JToken Request(string op, object target = null, string name = null, object value = null, object[] args = null)
        {
            var request = new JObject { ["tab"] = Tab, ["op"] = op, ["ref"] = JToken.FromObject(target ?? ""), ["name"] = name,
                ["value"] = value == null ? null : JToken.FromObject(value), ["args"] = new JArray(args ?? new object[0]) };
            using (var client = new TcpClient("127.0.0.1", Port))
            using (var stream = client.GetStream())
            {
                var writer = new StreamWriter(stream);
                writer.Write(request.ToString(Newtonsoft.Json.Formatting.None) + "\n");
                writer.Flush();
                var answer = JObject.Parse(new StreamReader(stream).ReadLine());
                if (answer["error"] != null)
                    throw new COMException((string)answer["error"]);
                return answer["value"];
            }
        }

        /// <summary>A page object's property or a function's result: an element stands for the page's.</summary>
        public object Get(object target, string name) => Value(Request("get", target, name));

        public object Call(object target, string name, params object[] args) => Value(Request("call", target, name, null, args));

        object Value(JToken value)
        {
            if (value is JObject element && element["ref"] != null)
                return new HTMLElementClass(this, (int)element["ref"]);
            return value is JValue plain ? plain.Value : value?.ToString();
        }
    }

    public class HTMLDocumentClass : IHTMLDocument2
    {
        readonly IEPage page;

        public HTMLDocumentClass(IEPage page) { this.page = page; }

        public FramesCollection frames => null;
        public object Script => new HTMLWindow2Class(page);
        public string cookie { get => (string)page.Get("document", "cookie"); set => page.Request("set", "document", "cookie", value); }
        public IHTMLElement body => (IHTMLElement)page.Get("document", "body");
        public string title => (string)page.Get("document", "title");
        public string url => (string)page.Get("document", "URL");
    }

    /// <summary>The page's window, which is also its script object: a function of the page is called by its name.</summary>
    public class HTMLWindow2Class : MarshalByRefObject, IHTMLWindow2, IReflect
    {
        readonly IEPage page;

        public HTMLWindow2Class(IEPage page) { this.page = page; }

        public object execScript(string code, string language)
        {
            page.Call("window", "eval", code);
            return null;
        }

        public IHTMLDocument2 document => new HTMLDocumentClass(page);

        public object InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target, object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] namedParameters) =>
            (invokeAttr & BindingFlags.InvokeMethod) != 0 ? page.Call("window", name, args) : page.Get("window", name);

        public Type UnderlyingSystemType => GetType();
        public FieldInfo GetField(string name, BindingFlags bindingAttr) => null;
        public FieldInfo[] GetFields(BindingFlags bindingAttr) => new FieldInfo[0];
        public MemberInfo[] GetMember(string name, BindingFlags bindingAttr) => new MemberInfo[0];
        public MemberInfo[] GetMembers(BindingFlags bindingAttr) => new MemberInfo[0];
        public MethodInfo GetMethod(string name, BindingFlags bindingAttr) => null;
        public MethodInfo GetMethod(string name, BindingFlags bindingAttr, Binder binder, Type[] types, ParameterModifier[] modifiers) => null;
        public MethodInfo[] GetMethods(BindingFlags bindingAttr) => new MethodInfo[0];
        public PropertyInfo[] GetProperties(BindingFlags bindingAttr) => new PropertyInfo[0];
        public PropertyInfo GetProperty(string name, BindingFlags bindingAttr) => null;
        public PropertyInfo GetProperty(string name, BindingFlags bindingAttr, Binder binder, Type returnType, Type[] types, ParameterModifier[] modifiers) => null;
    }

    public class HTMLElementClass : IHTMLElement, IHTMLElement2
    {
        readonly IEPage page;
        readonly int element;

        public HTMLElementClass(IEPage page, int element)
        {
            this.page = page;
            this.element = element;
        }

        public string tagName => (string)page.Get(element, "tagName");
        public string id => (string)page.Get(element, "id");
        public string className => (string)page.Get(element, "className");
        public IHTMLElement parentElement => (IHTMLElement)page.Get(element, "parentElement");
        public string outerHTML => (string)page.Get(element, "outerHTML");
        public object children => page.Get(element, "children");
        public object getAttribute(string strAttributeName, int lFlags) => page.Call(element, "getAttribute", strAttributeName);
        public int scrollTop { get => Convert.ToInt32(page.Get(element, "scrollTop")); set => page.Request("set", element, "scrollTop", value); }
        public int scrollLeft { get => Convert.ToInt32(page.Get(element, "scrollLeft")); set => page.Request("set", element, "scrollLeft", value); }
    }
}
