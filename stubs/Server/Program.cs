// Stands in for the Ixreza app's server, which is not part of this repo and cannot be had.
// An HttpListener on the URL given on the command line (default http://127.0.0.1:5080/):
// - POST {"app":..,"data":Encrypt(request, Reverse(pass2))} -> {"value":ErrorCode,"result":Encrypt(resultJson, Reverse(pass1))} (DataManager)
// - POST multipart/form-data (DataManager.SendFile) stores the image -> {"result":0}
// - GET <url>images/images.dict lists the stored images one name a line; GET <url>images/<name> serves one.
// E-mails it would send are printed as "[mail] to <address>: <text>" (the mail service's stand-in).
// Usage: IxrezaServer [url] [seed.json]   In-process: ServerHost.Start(url, seedFile) ... host.Stop().
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixreza;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxrezaServer
{
    public class ServerHost
    {
        public string Url { get; private set; }
        public Store Store { get; private set; }
        public System.Collections.Generic.List<string> Mails { get { return Store.Mails; } }
        public bool Verbose;

        HttpListener m_listener;

        // url "http://127.0.0.1:0/" picks a free port (see Url); seedFile null = seed.json beside the program.
        public static ServerHost Start(string url, string seedFile = null)
        {
            Uri uri = new Uri(url.EndsWith("/") ? url : url + "/");
            if (uri.Port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                uri = new UriBuilder(uri) { Port = port }.Uri;
            }
            ServerHost host = new ServerHost();
            host.Url = uri.ToString();
            host.Store = new Store(seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            host.m_listener = new HttpListener();
            host.m_listener.Prefixes.Add(host.Url);
            host.m_listener.Start();
            new Thread(host.Loop) { IsBackground = true }.Start();
            return host;
        }

        public void Stop()
        {
            m_listener.Close();
        }

        void Loop()
        {
            while (m_listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = m_listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            byte[] reply;
            string contentType = "application/json";
            int statusCode = 200;
            try
            {
                string path = request.Url.AbsolutePath;
                int images = path.IndexOf("/images/");
                if (request.HttpMethod == "GET" && images >= 0)
                {
                    string name = Uri.UnescapeDataString(path.Substring(images + 8));
                    lock (Store.Lock)
                    {
                        if (name == "images.dict")
                        {
                            reply = Encoding.UTF8.GetBytes(string.Join("\n", Store.Data.images) + "\n");
                            contentType = "text/plain";
                        }
                        else if (Store.Images.TryGetValue(name, out reply))
                        {
                            contentType = name.EndsWith(".png") ? "image/png" : name.EndsWith(".jpg") || name.EndsWith(".jpeg") ? "image/jpeg" : "application/octet-stream";
                        }
                        else
                        {
                            reply = new byte[0];
                            statusCode = 404;
                        }
                    }
                }
                else if (request.HttpMethod == "POST" && (request.ContentType ?? "").StartsWith("multipart/form-data"))
                {
                    Upload(request);
                    reply = Encoding.UTF8.GetBytes("{\"result\":0}");
                }
                else if (request.HttpMethod == "POST")
                {
                    string body;
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                    reply = Encoding.UTF8.GetBytes(Answer(body));
                }
                else
                {
                    reply = new byte[0];
                    statusCode = 404;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[server] error: " + e.Message);
                reply = new byte[0];
                statusCode = 500;
            }
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        // The JSON envelope of DataManager
        string Answer(string body)
        {
            AesEncryption aes = new AesEncryption("CBC", 128);
            Seed data = Store.Data;
            string action = "";
            int value;
            string result = "";
            JObject q = null;
            try
            {
                JObject outer = JsonConvert.DeserializeObject<JObject>(body, Store.Json);
                q = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(aes.Decrypt((string)outer["data"], Reverse(data.pass2))), Store.Json);
                if ((string)outer["app"] != data.appName)
                {
                    q = null;
                }
            }
            catch (Exception)
            {
            }
            if (q == null || (string)q["app"] != data.appName || (string)q["pass"] != data.pass1)
            {
                value = -3;
            }
            else
            {
                action = (string)q["action"];
                try
                {
                    (value, result) = Store.Handle(q);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[server] " + action + ": " + e.Message);
                    value = -2;
                    result = "";
                }
            }
            if (Verbose)
            {
                Console.WriteLine("[server] " + (string.IsNullOrEmpty(action) ? "?" : action) + " -> " + value);
            }
            // DataManager.LoadItemsThread decrypts the "config" reply with pass2; every other reply uses pass1.
            string key = Reverse(action == "config" ? data.pass2 : data.pass1);
            string encrypted = Encoding.ASCII.GetString(aes.Encrypt(result ?? "", key));
            return new JObject { ["value"] = value, ["result"] = encrypted }.ToString(Formatting.None);
        }

        // WebClient.UploadFile: one multipart part carrying the file
        void Upload(HttpListenerRequest request)
        {
            string boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9).Trim('"');
            MemoryStream memory = new MemoryStream();
            request.InputStream.CopyTo(memory);
            byte[] body = memory.ToArray();
            string text = Encoding.Latin1.GetString(body); // one char per byte, so indexes are byte offsets
            int headerEnd = text.IndexOf("\r\n\r\n");
            int end = text.IndexOf("\r\n" + boundary, headerEnd);
            string headers = text.Substring(0, headerEnd);
            int nameStart = headers.IndexOf("filename=\"") + 10;
            string fileName = Encoding.UTF8.GetString(body, nameStart, headers.IndexOf('"', nameStart) - nameStart);
            byte[] bytes = new byte[end - headerEnd - 4];
            Array.Copy(body, headerEnd + 4, bytes, 0, bytes.Length);
            Store.AddImage(fileName, bytes);
        }

        static string Reverse(string s)
        {
            char[] chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            ServerHost host = ServerHost.Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/", args.Length > 1 ? args[1] : null);
            host.Verbose = true;
            Console.WriteLine("[server] Ixreza server stand-in on " + host.Url + " (images at " + host.Url + "images/). Ctrl+C to stop.");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            host.Stop();
        }
    }
}
