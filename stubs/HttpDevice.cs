// Stand-in for the devices the code calls over HTTP itself: the relay board (relays.cgi) and the
// PCBoxTV screen (updatehtmltemplate). An HttpListener on 127.0.0.1 at the port the devices table names.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace HttpDevices
{
    public class HttpDevice : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public HttpDevice(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _listener.BeginGetContext(Handle, null);
        }

        /// <summary>States of relays 1 and 2 (1 open, 0 closed).</summary>
        public int[] Relays { get; } = new int[2];
        public string Text { get; private set; }
        public string Description { get; private set; }

        private void Handle(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(result); } catch { return; }
            _listener.BeginGetContext(Handle, null);
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string answer = "";
            lock (Relays)
            {
                if (context.Request.Url.AbsolutePath == "/relays.cgi")
                {
                    if (int.TryParse(context.Request.QueryString["relay"], out int relay) && relay >= 1 && relay <= Relays.Length)
                        Relays[relay - 1] = 1 - Relays[relay - 1];
                    answer = "Status: " + Relays[0] + "," + Relays[1] + "\r\n";
                }
                else if (context.Request.Url.AbsolutePath == "/updatehtmltemplate")
                {
                    NameValueCollection form = new NameValueCollection();
                    foreach (string[] field in body.Split('&').Select(f => f.Split(new[] { '=' }, 2)))
                        form[Uri.UnescapeDataString(field[0].Replace('+', ' '))] = field.Length > 1 ? Uri.UnescapeDataString(field[1].Replace('+', ' ')) : "";
                    Text = form["text"];
                    Description = form["description"];
                    answer = "OK";
                }
                else context.Response.StatusCode = 404;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
