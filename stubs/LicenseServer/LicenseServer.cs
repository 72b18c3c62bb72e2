/*
 * Stand-in for the licence activation server (a licence server, not rebuilt here). It answers
 * every POST to licenses/activate with resultCode 2, "the license key you entered is not valid":
 * it refuses every activation. Point the program at it with Config.xml's LicenseServer setting,
 * for example http://127.0.0.1:8094/.
 * Run: LicenseServer.exe [prefix] (http://127.0.0.1:8094/ by default).
 */
using System;
using System.Net;
using System.Text;

static class LicenseServer
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8094/");
        listener.Start();
        Console.WriteLine("Licence server stand-in: every activation is refused.");
        while (true)
        {
            var context = listener.GetContext();
            bool isActivation = context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath.EndsWith("/licenses/activate");
            context.Response.StatusCode = isActivation ? 200 : 404;
            byte[] body = Encoding.UTF8.GetBytes(isActivation ? "{\"resultCode\":2}" : "");
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
