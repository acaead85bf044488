/*
 * Provides an HTTP endpoint for client tests. The constructor picks a free loopback port, starts
 * an HttpListener on it and serves requests on a pool thread until Dispose closes the listener.
 * Tests change Status and Answer between calls and read the recorded path, body and headers
 * afterwards; each request overwrites them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Calbedex.Tests.PluginCore
{
    /// <summary>
    /// A service on 127.0.0.1 answering every request with Status and Answer, keeping the last request.
    /// </summary>
    sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public int Status = 200;
        public string Answer;
        public string Path, Body, Authorization, ProjectID;

        public TestServer(string answer)
        {
            Answer = answer;
            // Port 0 lets the OS choose a free port; the TcpListener is stopped straight away so
            // the HttpListener can bind that port.
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            // Url ends in /service, the base that clients append method names to, while the
            // listener prefix covers the whole port.
            Url = $"http://127.0.0.1:{port}/service";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() => Serve());
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop and the
                // task.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Path = context.Request.Url.AbsolutePath;
                Authorization = context.Request.Headers["Authorization"];
                ProjectID = context.Request.Headers["ProjectID"];
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    Body = reader.ReadToEnd();
                // Answer and Status are read per request, so a change made by the test applies to
                // the next call.
                byte[] answer = Encoding.UTF8.GetBytes(Answer);
                context.Response.StatusCode = Status;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
