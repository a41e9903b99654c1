// Stand-in for the Internet Explorer interop "SHDocVw" (Microsoft Internet Controls, ieframe.dll): only the members the code calls.
// There is no Internet Explorer under Mono, so no object ever implements these here.
namespace SHDocVw
{
    public interface IWebBrowser2
    {
        object Document { get; }
        object GetProperty(string Property);
    }

    public interface WebBrowser : IWebBrowser2
    {
    }
}
