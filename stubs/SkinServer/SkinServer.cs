// Stand-in for the skin server http://skins.example/, which can't be reached here.
// The desktop app (SkinDatabase) fetches from it dbversion, skindb.zip, each skin's remote
// URL and screenshots' remote URLs. This serves the files of a given folder on 127.0.0.1 (or under a
// given host name, such as skins.example mapped to 127.0.0.1 in the hosts file) as they are.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SkinCollection.Stubs
{
    /// <summary>Static file server for a folder: 404 for missing files, 403 outside it.</summary>
    public class SkinServer : IDisposable
    {
        private HttpListener listener;
        private string root;

        /// <summary>Serves folder on the port under the host name; returns the base URL ("http://HOST:PORT/").</summary>
        public string Start(string folder, int port, string host = "127.0.0.1")
        {
            root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string url = "http://" + host + ":" + port + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return url;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                HttpListenerResponse response = context.Response;
                try
                {
                    string path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                    if (!path.StartsWith(root, StringComparison.Ordinal))
                        response.StatusCode = 403;
                    else if (!File.Exists(path))
                        response.StatusCode = 404;
                    else
                    {
                        byte[] data = File.ReadAllBytes(path);
                        response.ContentLength64 = data.Length;
                        response.OutputStream.Write(data, 0, data.Length);
                    }
                }
                catch
                {
                    response.StatusCode = 500;
                }
                response.Close();
            }
        }

        public void Stop()
        {
            if (listener != null && listener.IsListening)
                listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SkinServer.exe FOLDER [PORT [HOST]]");
                Environment.Exit(2);
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 80;
            string host = args.Length > 2 ? args[2] : "127.0.0.1";
            Console.WriteLine("Serving " + args[0] + " at " + new SkinServer().Start(args[0], port, host));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
