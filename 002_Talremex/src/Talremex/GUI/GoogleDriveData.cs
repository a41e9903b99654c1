/*
 * Declares the ways to reach a server and a callback that receives command responses.
 */
namespace Talremex.GUI
{
    enum ServerConnectionMethod
    {
        Browser,
        HttpEndPoint
    }

    public delegate void responseHandler(string Command, string Argument, string response, int resp_num);
}
