/*
 * Reads an Internet Explorer page through the mshtml COM interfaces and turns parts of it into
 * Json.NET tokens or element lookups. TraverseNode and TraverseChildNodes call each other to copy
 * the DOM tree into nested objects that hold only tag names, ids, classes, frame sources and
 * children. TraverseFrames lists a document's frames, each with a CSS selector from
 * GetCssSelector, which calls GetIexplorerVersion to choose the selector form. QueryElement and
 * QueryElementAll run querySelector or querySelectorAll through a script function placed into the
 * page. GetDocument follows a JSON path of frame indexes, the same index TraverseFrames records,
 * down to a nested document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SHDocVw;
using mshtml;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Stateless helpers: every member is static, and the only shared fields are the three
    /// interface ids below.
    /// </summary>
    class HtmlElementHelper
    {
        /// <summary>
        /// The values follow the DOM nodeType numbering, so the raw nodeType from mshtml can be
        /// cast straight to this enum; any other number reaches the default case.
        /// </summary>
        enum _NodeType
        {
            ELEMENT_NODE = 1,
            ATTRIBUTE_NODE = 2,
            TEXT_NODE = 3,
            CDATA_SECTION_NODE = 4,
            ENTITY_REFERENCE_NODE = 5,
            ENTITY_NODE = 6,
            PROCESSING_INSTRUCTION_NODE = 7,
            COMMENT_NODE = 8,
            DOCUMENT_NODE = 9,
            DOCUMENT_TYPE_NODE = 10,
            DOCUMENT_FRAGMENT_NODE = 11,
            NOTATION_NODE = 12,
        };

        /// <summary>
        /// Builds a JObject for one node and recurses through TraverseChildNodes for its children,
        /// so a whole subtree comes back as nested "childNodes" arrays. Returns null when nothing
        /// was recorded, which lets the caller leave the node out of its parent's array; for
        /// example, a text node or a comment never adds a key and so never appears in the output.
        /// </summary>
        static public object TraverseNode(IHTMLDOMNode node)
        {
            if (node == null)
            {
                return null;
            }
            try
            {
                JObject obj = new JObject();
                _NodeType t = (_NodeType)node.nodeType;
                switch (t)
                {
                    case _NodeType.ELEMENT_NODE:
                        {
                            // tagName is always written when the element interface is available;
                            // id and className are only added when mshtml returns non-null values.
                            IHTMLElement ele = node as IHTMLElement;
                            if (ele != null)
                            {
                                obj["tagName"] = ele.tagName;
                                if (ele.id != null)
                                {
                                    obj["id"] = ele.id;
                                }
                                if (ele.className != null)
                                {
                                    obj["className"] = ele.className;
                                }
                            }

                            // Anchors and links are deliberately left with no extra keys; only
                            // frame and iframe elements get a "src" key, read through their common
                            // IHTMLFrameBase interface.
                            if (
                                node as IHTMLAnchorElement != null ||
                                node as IHTMLLinkElement != null)
                            {
                            }
                            else
                            {
                                if (node as IHTMLFrameElement != null)
                                {
                                    IHTMLFrameElement f = node as IHTMLFrameElement;
                                    IHTMLFrameBase frameBase = f as IHTMLFrameBase;
                                    if (frameBase != null)
                                    {
                                        if (frameBase.src != null)
                                        {
                                            obj["src"] = frameBase.src;
                                        }
                                    }
                                }
                                else
                                {
                                    if (node as IHTMLIFrameElement != null)
                                    {
                                        IHTMLIFrameElement ifr = node as IHTMLIFrameElement;
                                        IHTMLFrameBase iframeBase = ifr as IHTMLFrameBase;
                                        if (iframeBase != null)
                                        {
                                            if (iframeBase.src != null)
                                            {
                                                obj["src"] = iframeBase.src;
                                            }
                                        }
                                    }
                                }
                            }

                            // Children are walked for every element, whatever its type, and the
                            // key is only added when at least one child produced output.
                            JToken js_child_node = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                            if (js_child_node != null)
                            {
                                obj["childNodes"] = js_child_node;
                            }

                            break;
                        }
                    // Attribute, entity, document and fragment nodes record nothing of their own,
                    // so they survive only as wrappers around children that produced output.
                    case _NodeType.ATTRIBUTE_NODE:
                        {
                            JToken js_child_node = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                            if (js_child_node != null)
                            {
                                obj["childNodes"] = js_child_node;
                            }
                            break; 
                        }
                    case _NodeType.ENTITY_REFERENCE_NODE:
                        {
                            JToken js_child_node = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                            if (js_child_node != null)
                            {
                                obj["childNodes"] = js_child_node;
                            }
                            break; 
                        }
                    case _NodeType.ENTITY_NODE:
                        {
                            JToken js_child_node = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                            if (js_child_node != null)
                            {
                                obj["childNodes"] = js_child_node;
                            }
                            break; 
                        }
                    case _NodeType.DOCUMENT_NODE:
                        {
                            JToken js_child_node = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                            if (js_child_node != null)
                            {
                                obj["childNodes"] = js_child_node;
                            }
                            break; 
                        }
                    case _NodeType.DOCUMENT_FRAGMENT_NODE:
                        {
                            JToken js_child_node = (JToken)TraverseChildNodes(node.childNodes as IHTMLDOMChildrenCollection);
                            if (js_child_node != null)
                            {
                                obj["childNodes"] = js_child_node;
                            }
                            break;
                        }
                    // These node kinds carry text or declarations rather than structure, so they
                    // add nothing and the empty object becomes a null return below.
                    case _NodeType.TEXT_NODE:
                    case _NodeType.CDATA_SECTION_NODE:
                    case _NodeType.PROCESSING_INSTRUCTION_NODE:
                    case _NodeType.COMMENT_NODE:
                    case _NodeType.DOCUMENT_TYPE_NODE:
                    case _NodeType.NOTATION_NODE:
                        break;
                    default:
                        Console.WriteLine("unknown nodeType");
                        break;
                }

                // An empty object is turned into null, so callers only ever see objects with at
                // least one key.
                if (obj.HasValues)
                {
                    return obj;
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns a JArray holding only the children that produced output. Returns null for a null
        /// or empty collection, when no child produced anything, or when an item throws.
        /// </summary>
        static public object TraverseChildNodes(IHTMLDOMChildrenCollection nodes)
        {
            try
            {
                if (nodes == null)
                {
                    return null;
                }
                // An empty collection returns null rather than an empty array, matching
                // TraverseNode's rule of never returning an empty container.
                if (nodes.length == 0)
                {
                    return null;
                }
                JArray array = new JArray();

                // length is read from the COM collection on each pass; items that are not DOM
                // nodes cast to null, and TraverseNode returns null for them, so they are skipped.
                for (int i = 0; i < nodes.length; ++i)
                {
                    object obj = TraverseNode(nodes.item(i) as IHTMLDOMNode);
                    if (obj != null)
                    {
                        array.Add(obj);
                    }
                }

                // Example: five children where only two elements produce output give an array of
                // two; if none produce output, the result is null.
                return array.Count > 0 ? array : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// These fields are static and not readonly because GetDocument and TraverseFrames pass
        /// them by ref to QueryService, and C# does not allow passing a readonly field by ref
        /// outside a constructor.
        /// </summary>
        public static Guid IID_IWebBrowser2 = new Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E");
        public static Guid IID_IWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");
        public static Guid IHTMLWindow2_UUID = new Guid("332C4427-26CB-11D0-B483-00C04FD90119");

        /// <summary>
        /// Describes each frame of the given document, not of nested frames, as an entry with
        /// "frame", "html" and "wnd" parts. Returns null when there is no document, no frames
        /// collection or no frames, and also on any uncaught exception.
        /// </summary>
        static public object TraverseFrames(IHTMLDocument2 doc)
        {
            try
            {
                if (doc == null)
                {
                    return null;
                }
                if (doc.frames == null)
                {
                    return null;
                }

                if (doc.frames.length > 0)
                {
                    JArray  frameList = new JArray();

                    // One fixed window description is parsed once before the loop and attached to
                    // every entry.
                    JArray wnd = JArray.Parse("[{\"app\":\"iexplore.exe\",\"cls\":\"IEFrame\"},{\"cls\":\"Internet Explorer_Server\",\"title\":\"\"}]");
                    for (int i = 0; i < doc.frames.length; ++i)
                    {
                        object frame_index = i;
                        // The frame object from the collection is turned into an IHTMLWindow2
                        // through ServiceProvider.QueryService; a frame that yields no window is
                        // skipped, so the list can be shorter than frames.length.
                        IHTMLWindow2 win = (IHTMLWindow2)ServiceProvider.QueryService(doc.frames.item(ref frame_index), ref IHTMLWindow2_UUID);
                        if (win == null)
                        {
                            continue;
                        }

                        // frameElement is only on IHTMLWindow4, so frames without it, or whose
                        // element is null or cannot be read (another origin), are skipped.
                        IHTMLWindow4 win4 = win as IHTMLWindow4;
                        if (win4 == null)
                        {
                            continue;
                        }
                        IHTMLElement ele = null;
                        try
                        {
                            ele = win4.frameElement as IHTMLElement;
                        }
                        catch (Exception)
                        {
                        }
                        if (ele == null)
                        {
                            continue;
                        }
                        // Unlike TraverseNode, these keys are written even when mshtml returns
                        // null values.
                        JObject frameInfo = new JObject();
                        frameInfo["tagName"] = ele.tagName;
                        frameInfo["className"] = ele.className;
                        frameInfo["id"] = ele.id;
                        IHTMLFrameBase iframe = ele as IHTMLFrameBase;
                        if (iframe != null)
                        {
                            frameInfo["src"] = iframe.src;
                        }
                        // The index is the frame's position in doc.frames, the value GetDocument
                        // expects in each step of its path.
                        frameInfo["index"] = i;

                        string selector = null;
                        // The selector is built from the frame element up to the html element of
                        // the outer document.
                        GetCssSelector(ele, ref selector);
                        JObject htmlinfo = new JObject();
                        htmlinfo["css"] = selector;
                        // The version is read from the registry again for every frame.
                        htmlinfo["ie_ver"] = GetIexplorerVersion();
                        htmlinfo["url"] = doc.url;

                        JObject entry = new JObject();
                        entry["frame"] = frameInfo;
                        entry["html"] = htmlinfo;
                        entry["wnd"] = wnd;
                        frameList.Add(entry);
                    }
                    return frameList;
                }
                return null;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Finds the first element matching a CSS selector by calling a script function placed into
        /// the page, running it on a new single-threaded apartment thread and waiting for it.
        /// Returns null both when nothing matches and when any step throws; the error text is not
        /// passed on.
        /// </summary>
        public static IHTMLElement QueryElement(IHTMLDocument2 doc2, string selector)
        {
            const string cssQueryFuncName = "RPAQuerySelector";
            IHTMLElement found = null;
            string errmsg = null;

            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(delegate()
            {
                try
                {
                    // The helper function is defined in the page only when it is not already
                    // there, so later calls on the same document reuse it; if defining it fails,
                    // the thrown exception ends in errmsg and the method returns null.
                    if (!JScriptHelper.QueryScriptMethod(doc2, cssQueryFuncName))
                    {
                        string query_func_body = ("function " + cssQueryFuncName + @"(a){return document.querySelector(a);}");
                        string scriptError;
                        if (!JScriptHelper.ExecScript(doc2, query_func_body, out scriptError))
                        {
                            throw new Exception(scriptError);
                        }
                        string[] args = new string[1];
                        args[0] = selector;
                        // The selector travels as a script argument rather than being joined into
                        // the script text.
                        object obj_ele = JScriptHelper.InvokeScriptMethod(doc2, cssQueryFuncName, args);
                        {
                            found = obj_ele as IHTMLElement;
                        }
                    }
                    else
                    {
                        string[] args = new string[1];
                        args[0] = selector;
                        object obj_ele = JScriptHelper.InvokeScriptMethod(doc2, cssQueryFuncName, args);

                        found = obj_ele as IHTMLElement;
                    }
                }
                catch (Exception ex)
                {
                    errmsg = ex.ToString();
                }
            }));

            // The apartment state must be set before Start; Join blocks the caller until the
            // thread ends, so found and errmsg are only read after the thread has written them.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            t.Join();

            if (errmsg != null)
            {
                return null;
            }

            return found;
        }

        /// <summary>
        /// Same pattern as QueryElement but calls querySelectorAll under its own function name; the
        /// result is used only if it casts to IHTMLDOMChildrenCollection, the type
        /// TraverseChildNodes accepts, and is otherwise null.
        /// </summary>
        public static IHTMLDOMChildrenCollection QueryElementAll(IHTMLDocument2 doc2, string selector)
        {
            const string cssQueryAllFuncName = "RPAQuerySelectorAll";

            IHTMLDOMChildrenCollection found = null;
            string errmsg = null;

            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(delegate()
            {
                try
                {

                    if (!JScriptHelper.QueryScriptMethod(doc2, cssQueryAllFuncName))
                    {
                        string query_func_body = ("function " + cssQueryAllFuncName + @"(a){return document.querySelectorAll(a);}");
                        string scriptError;
                        if (!JScriptHelper.ExecScript(doc2, query_func_body, out scriptError))
                        {
                            throw new Exception(scriptError);
                        }
                        string[] args = new string[1];
                        args[0] = selector;
                        object obj_coll = JScriptHelper.InvokeScriptMethod(doc2, cssQueryAllFuncName, args);
                        {
                            found = obj_coll as IHTMLDOMChildrenCollection;
                        }
                    }
                    else
                    {
                        string[] args = new string[1];
                        args[0] = selector;
                        object obj_coll = JScriptHelper.InvokeScriptMethod(doc2, cssQueryAllFuncName, args);

                        found = obj_coll as IHTMLDOMChildrenCollection;
                    }
                }
                catch (Exception ex)
                {
                    errmsg = ex.ToString();
                }
            }));

            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            t.Join();

            if (errmsg != null)
            {
                return null;
            }

            return found;
        }

        /// <summary>
        /// Returns the major version taken from the registry value svcVersion, keeping only the
        /// digits before the first non-digit. Example: "11.0.9600" gives "11", so 11; when the
        /// value is absent the result is 0.
        /// </summary>
        static public int GetIexplorerVersion()
        {
            int iexplorer_ver = 0;
            object ver = null;
            RegistryHelp.GetRegQueryValue(Microsoft.Win32.Registry.LocalMachine,
                           "SOFTWARE\\Microsoft\\Internet Explorer",
                           "svcVersion", ref ver);
            if (ver != null)
            {

                List<char> vers = (ver as string).ToList();
                string ver_num = "";
                for (int ix = 0; ix < vers.Count; ix++)
                {
                    if (vers[ix] < '0' || vers[ix] > '9')
                    {
                        break;
                    }
                    ver_num += vers[ix];
                }
                iexplorer_ver = Convert.ToInt32(ver_num);
            }
            return iexplorer_ver;
        }

        /// <summary>
        /// Builds a selector from the element up to the html element by prepending one part per
        /// level and calling itself on the parent. Example: a div with id "main" and classes "a b",
        /// the first div under body, gives div#main.a.b:nth-of-type(1), then body:nth-of-type(1)
        /// &gt; that, and finally html &gt; body:nth-of-type(1) &gt; div#main.a.b:nth-of-type(1)
        /// once the html level is reached, with tag names as mshtml reports them.
        /// </summary>
        static public void GetCssSelector(IHTMLElement element, ref string selector)
        {
            if (element == null)
            {
                return;
            }
            else if (element.tagName.ToLower() == "html")
            {
                if (selector != null && selector.Length > 0)
                {
                    selector = element.tagName + " > " + selector;
                }
                else
                {
                    selector = element.tagName;
                }
                return;
            }

            // Read once per level, so a deep element queries the registry once for each ancestor.
            int ie_ver = GetIexplorerVersion();


            string node = element.tagName;
            if (element.id != null && element.id.Length > 0)
            {
                node = node + "#" + element.id;
            }
            if (element.className != null && element.className.Length > 0)
            {
                // Splitting on each whitespace character leaves empty pieces for runs of spaces;
                // the length check below drops them.
                char[] ss = { ' ', '\t', '\r', '\n' };
                string[] clsnames = element.className.Split(ss);
                for (int i = 0; i < clsnames.Length; i++)
                {
                    if (clsnames[i] != null && clsnames[i].Length > 0)
                    {
                        node = node + "." + clsnames[i];
                    }
                }
            }

            try
            {
                // Attribute reads are wrapped so that a failing getAttribute only leaves that part
                // out; only non-empty string values are added.
                object v = element.getAttribute("name", 0);
                if (v != null)
                {
                    string s = v as string;
                    if (s != null && s.Length > 0)
                    {
                        node = node + "[name=\"" + s + "\"]";
                    }
                }
            }
            catch (Exception)
            {
            }


            try
            {

                object v = element.getAttribute("type", 0);
                if (v != null)
                {
                    string s = v as string;
                    if (s != null && s.Length > 0)
                    {
                        node = node + "[type=\"" + s + "\"]";
                    }
                }


            }
            catch (Exception)
            {
            }

            // An element that is not html and has no parent adds nothing to the selector, and the
            // recursion stops there.
            if (element.parentElement != null)
            {
                IHTMLElementCollection children = element.parentElement.children as IHTMLElementCollection;

                // For versions above 8, the 1-based position is counted among siblings with the
                // same tag, compared case-insensitively. Example: the third child that is the
                // second div among its siblings gets :nth-of-type(2).
                if (ie_ver > 8)
                {

                    int index = 0;
                    for (int i = 0; i < children.length; i++)
                    {
                        IHTMLElement child = children.item(i, System.Type.Missing) as IHTMLElement;
                        if (child.tagName.ToLower() == element.tagName.ToLower())
                        {
                            index++;
                            if (child == element)
                            {
                                node = node + ":nth-of-type(" + index.ToString() + ")";
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Otherwise the position is spelled out from the first child, tag:first-child,
                    // followed by a "+tag" for each sibling up to the element, which comes last
                    // with its own id, classes and attributes. Example: the third child gives
                    // A:first-child+B+node, where A and B are the tag names of the first and second
                    // children.
                    string position = "";
                    for (int i = 0; i < children.length; i++)
                    {
                        IHTMLElement child = children.item(i, System.Type.Missing) as IHTMLElement;
                        if (child == element)
                        {
                            node = i == 0 ? node + ":first-child" : position + "+" + node;
                            break;
                        }
                        // position collects the tags of the siblings before the element, ready to
                        // be joined in front of it once the element is found.
                        if (i == 0)
                        {
                            position = child.tagName + ":first-child";
                        }
                        else
                        {
                            position = position + "+" + child.tagName;
                        }
                    }
                }

                // Each level is put in front of what has been built so far, joined by the child
                // combinator.
                if (selector != null && selector.Length > 0)
                {
                    selector = node + " > " + selector;
                }
                else
                {
                    selector = node;
                }

                // Recursion continues with the parent, carrying the partial selector by ref.
                GetCssSelector(element.parentElement, ref selector);
            }

        }

        /// <summary>
        /// Finds the document reached by following a JSON path of frames, each giving an index into
        /// the current document's frames. Example: [{"index":1},{"index":0}]. A null, empty or
        /// empty-array path gives the top document. Returns null if the path is not a JSON array, or
        /// any step is not an object, is out of range, has no index, or cannot reach a document.
        /// </summary>
        static public IHTMLDocument2 GetDocument(SHDocVw.InternetExplorer _ie, string frames)
        {
            // The top document is the starting point, and each step of the path replaces it with
            // one frame's document.
            IHTMLDocument2 doc2 = _ie.Document as IHTMLDocument2;
            if (frames == null)
            {
                return doc2;
            }
            if (frames.Length == 0)
            {
                return doc2;
            }

            JArray jsFrames = null;
            try
            {
                jsFrames = JArray.Parse(frames);
            }
            catch (Exception)
            {
                return null;
            }
            if (jsFrames == null)
            {
                return doc2;
            }
            if (jsFrames.Count == 0)
            {
                return doc2;
            }

            IHTMLDocument2 ret_doc = doc2;
            for (int i = 0; i < jsFrames.Count; i++)
            {
                JObject frame = jsFrames[i] as JObject;
                if (frame == null)
                {
                    return null;
                }
                if (frame["index"] == null)
                {
                    return null;
                }
                int index = frame.Value<int>("index");



                // A missing frames collection or an index outside 0 to length - 1 ends the walk
                // with null.
                if (ret_doc.frames != null && index >= 0 && index < ret_doc.frames.length)
                {
                    IHTMLDocument2 sub_doc = null;
                    object frame_index = index;
                    IHTMLWindow2 sub_window = (IHTMLWindow2)ret_doc.frames.item(ref frame_index);
                    try
                    {
                        // Reading a frame's document can throw, and the exception is only printed
                        // so the fallback below can try another route.
                        sub_doc = sub_window.document as IHTMLDocument2;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                    if (sub_doc == null)
                    {
                        try
                        {
                            // The fallback asks the frame window for its browser object through
                            // the interface ids above and takes that browser's Document instead.
                            object obj;
                            ((IServiceProvider)sub_window).QueryService(
                                ref HtmlElementHelper.IID_IWebBrowserApp,
                                ref HtmlElementHelper.IID_IWebBrowser2,
                                out obj);
                            IWebBrowser2 browser2 = (IWebBrowser2)obj;
                            sub_doc = browser2.Document as IHTMLDocument2;

                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                        }
                    }

                    if (sub_doc != null)
                    {
                        // The next step's index then applies to this frame's own frames.
                        ret_doc = sub_doc;
                    }
                    else
                    {
                        return null;
                    }


                }
                else
                {
                    return null;
                }
            }
            return ret_doc;
        }
    }
}
