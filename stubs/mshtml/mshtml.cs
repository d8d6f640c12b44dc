// Stand-in for the mshtml interop assembly (Internet Explorer's HTML document object model):
// the interfaces and members the code calls, nothing else. Internet Explorer is not on this
// machine, so nothing here hands out a document; the code that asks for one gets none.
namespace mshtml
{
    public interface FramesCollection
    {
        object item(ref object pvarIndex);
    }

    public interface IHTMLDocument2
    {
        FramesCollection frames { get; }
        object Script { get; }
    }

    public interface IHTMLWindow2
    {
        object execScript(string code, string language);
        IHTMLDocument2 document { get; }
    }
}
