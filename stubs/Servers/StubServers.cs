// Stand-in for the servers the plug-in calls (not the real ones), on 127.0.0.1: a licence service
// that always refuses, a partners page that names the dealer of a crmId from dealers.json, and
// the files of a folder, which serves as the update repository.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
    public sealed class StubServers : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly Dictionary<string, string> _dealers;

        public StubServers(int port, string folder)
        {
            _folder = Path.GetFullPath(folder);
            _dealers = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dealers.json")));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            using (new StubServers(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine($"Servers stand-in on http://127.0.0.1:{args[0]}/ serving '{args[1]}'");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath;
            byte[] body;
            if (path == "/license")
            {
                response.StatusCode = (int)HttpStatusCode.Forbidden;
                body = Encoding.UTF8.GetBytes("{\"success\":false}");
            }
            else if (path == "/partners")
            {
                var found = _dealers.TryGetValue(request.QueryString["crmId"] ?? "", out var dealer);
                response.StatusCode = found ? 200 : 404;
                response.ContentType = "text/html; charset=utf-8";
                body = Encoding.UTF8.GetBytes(found ? $"<html><body><h1>{dealer}</h1></body></html>" : "Dealer not found");
            }
            else
            {
                var file = Path.Combine(_folder, Uri.UnescapeDataString(path.TrimStart('/')));
                var found = File.Exists(file);
                response.StatusCode = found ? 200 : 404;
                body = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("Not found");
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
