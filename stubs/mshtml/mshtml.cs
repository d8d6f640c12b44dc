// Stand-in for the mshtml interop assembly (Internet Explorer's HTML document object model):
// the interfaces and members the code calls, nothing else. Internet Explorer is not on this
// machine; the objects that the stand-in Internet Explorer hands out are in HTMLDocument.cs.
namespace mshtml
{
    public interface FramesCollection
    {
        int length { get; }
        object item(ref object pvarIndex);
    }

    public interface IHTMLDocument2
    {
        FramesCollection frames { get; }
        object Script { get; }
        string cookie { get; set; }
        IHTMLElement body { get; }
        string title { get; }
        string url { get; }
    }

    public interface IHTMLWindow2
    {
        object execScript(string code, string language);
        IHTMLDocument2 document { get; }
    }

    public interface IHTMLWindow4
    {
        object frameElement { get; }
    }

    public interface IHTMLElement
    {
        string tagName { get; }
        string id { get; }
        string className { get; }
        IHTMLElement parentElement { get; }
        string outerHTML { get; }
        object children { get; }
        object getAttribute(string strAttributeName, int lFlags);
    }

    public interface IHTMLElement2
    {
        int scrollTop { get; set; }
        int scrollLeft { get; set; }
    }

    public interface IHTMLElementCollection
    {
        int length { get; }
        object item(object name, object index);
    }

    public interface IHTMLDOMNode
    {
        int nodeType { get; }
        object childNodes { get; }
    }

    public interface IHTMLDOMChildrenCollection
    {
        int length { get; }
        object item(int index);
    }

    public interface IHTMLFrameBase
    {
        string src { get; }
    }

    public interface IHTMLFrameElement
    {
    }

    public interface IHTMLIFrameElement
    {
    }

    public interface IHTMLLinkElement
    {
    }

    public interface IHTMLAnchorElement
    {
    }

    public interface IHTMLScreen
    {
    }

    public interface IHTMLScreen2
    {
        int logicalXDPI { get; }
        int logicalYDPI { get; }
        int deviceXDPI { get; }
        int deviceYDPI { get; }
    }

    public interface IHTMLScreen3
    {
    }
}
