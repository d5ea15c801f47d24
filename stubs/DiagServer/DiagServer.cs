// Stand-in for the diagnostics server behind CrashReport.Endpoint: every POST is stored as
// <folder>/<id>.json and answered with {"ok":true,"id":"<id>"}.
// Usage: mono DiagServer.exe http://127.0.0.1:8765/api/diag/ <folder>
// and ALNOTIX_DIAG_ENDPOINT=http://127.0.0.1:8765/api/diag for ALNOTIX.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DiagServer
{
    /// <summary>
    /// Start creates the folder and the listener, then one background thread serves requests in
    /// turn through Answer until GetContext throws, as it does once the returned listener is
    /// stopped. Non-POST requests get 405, and Main sleeps forever to keep the process alive.
    /// </summary>
    public static class Server
    {
        public static HttpListener Start(string prefix, string folder)
        {
            Directory.CreateDirectory(folder);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Answer(context, folder);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            string reply;
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                reply = "{\"ok\":false}";
            }
            else
            {
                string id = Guid.NewGuid().ToString("N").Substring(0, 12);
                using (FileStream file = File.Create(Path.Combine(folder, id + ".json")))
                    context.Request.InputStream.CopyTo(file);
                Console.WriteLine("stored " + id);
                reply = "{\"ok\":true,\"id\":\"" + id + "\"}";
            }
            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/api/diag/";
            Start(prefix, args.Length > 1 ? args[1] : "diag-reports");
            Console.WriteLine("listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
