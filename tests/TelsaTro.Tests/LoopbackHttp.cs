/*
 * Serves canned HTTP answers for tests that need a real server address. The constructor binds and
 * starts listening before the accept thread runs, so Url is usable as soon as the object exists.
 * Each accepted connection is served on the thread pool and closed after a single response.
 * Dispose stops the listener, which makes the blocked accept throw and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelsaTro.Tests
{
    /// A tiny HTTP server on 127.0.0.1 (a free port) that answers each request's path through a handler (a request body is read and dropped).
    sealed class LoopbackHttp : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads back the one it chose.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Func<string, byte[]> handler;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        public string Url { get { return "http://127.0.0.1:" + Port; } }

        public LoopbackHttp(Func<string, byte[]> handler)
        {
            this.handler = handler;
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    // After Stop, AcceptTcpClient throws and the thread returns.
                    try { c = listener.AcceptTcpClient(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient c)
        {
            using (c)
            {
                var s = c.GetStream();
                var head = new List<byte>();
                int b;
                // Reads the head one byte at a time until the blank line CR LF CR LF, or until 64
                // KiB, so no body byte is consumed along with the head.
                while ((b = s.ReadByte()) != -1 && head.Count < 65536)
                {
                    head.Add((byte)b);
                    int n = head.Count;
                    if (n >= 4 && head[n - 4] == 13 && head[n - 3] == 10 && head[n - 2] == 13 && head[n - 1] == 10) break;
                }
                string text = Encoding.ASCII.GetString(head.ToArray());
                var len = Regex.Match(text, @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                // Skips exactly Content-Length body bytes, or none when the header is absent, so
                // the whole request is read before the reply goes out.
                for (int left = len.Success ? int.Parse(len.Groups[1].Value) : 0; left > 0 && s.ReadByte() != -1; left--) { }
                var m = Regex.Match(text, @"^\S+\s+(\S+)");
                // The path is the second token of the request line, or "/" when no request line
                // matches.
                byte[] body = handler(m.Success ? m.Groups[1].Value : "/");
                // Every answer is 200 with the body's length and Connection: close; the using
                // block then closes the socket.
                byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                s.Write(h, 0, h.Length);
                s.Write(body, 0, body.Length);
            }
        }

        public void Dispose() { try { listener.Stop(); } catch { } }
    }
}
