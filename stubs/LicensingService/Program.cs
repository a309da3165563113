// STAND-IN: the licensing service, which cannot be had here, replaced by a loopback HTTP service
// that refuses every request with 403 and a JSON body {"error": "..."}. It never grants anything.
// Usage: LicensingService.exe PORT  (listens on http://127.0.0.1:PORT/ until stopped)
using System;
using System.Net;
using System.Text;

static class Program
{
    static int Main(string[] args)
    {
        int port;
        if (args.Length != 1 || !int.TryParse(args[0], out port)) { Console.Error.WriteLine("Usage: LicensingService.exe PORT"); return 2; }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Licensing stand-in refusing every request on http://127.0.0.1:" + port + "/");
        var body = Encoding.UTF8.GetBytes("{\"error\": \"The licensing service stand-in refuses every request.\"}");
        while (true)
        {
            var context = listener.GetContext();
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
