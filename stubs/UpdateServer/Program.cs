// Stand-in for the update server, which can't be had here: it serves the files of one folder
// (by default www/ beside this file: the update description rrcupdate.xml, and the portable
// package RRCPort.zip that it names) over HTTP on this machine.
//   mono UpdateServer.exe [folder] [port]      (port 8731 by default)
// The program reads the description from it once the setting General\"Update description URL"
// is http://localhost:8731/rrcupdate.xml.
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"));
            string prefix = "http://localhost:" + (args.Length > 1 ? args[1] : "8731") + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Serving " + folder + " at " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'))));
                if (path.StartsWith(folder) && File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }
    }
}
