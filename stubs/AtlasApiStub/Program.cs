// Stand-in for the platform's AI service, which is paid and licence-keyed and can't be had here.
// It knows no licence key, so it refuses every request: Success=false, no credits, and the reason.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AtlasApiStub
{
    public static class Program
    {
        public static void Main()
        {
            string url = Environment.GetEnvironmentVariable("ATLAS_API_URL") ?? "http://localhost:5057/";
            Start(url);
            Console.WriteLine("AtlasApiStub (always refuses) listening on " + url);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string url)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            listener.BeginGetContext(Answer, listener);
            return listener;
        }

        private static void Answer(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try { ctx = listener.EndGetContext(ar); listener.BeginGetContext(Answer, listener); }
            catch { return; }
            using (var r = new StreamReader(ctx.Request.InputStream)) r.ReadToEnd();
            byte[] body = Encoding.UTF8.GetBytes(
                "{\"Success\":false,\"CreditsLeft\":0,\"Error\":\"Refused: licence key not recognised\"}");
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
