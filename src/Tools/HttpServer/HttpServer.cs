using System.IO;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PlatformNet.Tools.HttpServer
{
    /// <summary>
    /// Http的get回调函数
    /// </summary>
    public delegate void GetHandlerDelegate(HttpProcessor p);

    /// <summary>
    /// Http的Post回调函数
    /// </summary>
    public delegate void PostHandlerDelegate(HttpProcessor p, StreamReader data);

    /// <summary>
    /// A small HTTP server: each connection is served on its own thread by an HttpProcessor, which
    /// hands GET requests to GetHandler and POST requests to PostHandler.
    /// </summary>
    public class HttpServer
    {
        private readonly int port;

        public GetHandlerDelegate GetHandler;

        public PostHandlerDelegate PostHandler;

        public HttpServer(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// Accepts connections on the port; never returns.
        /// </summary>
        public void Listen()
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            while (true)
            {
                System.Net.Sockets.TcpClient client = listener.AcceptTcpClient();
                HttpProcessor processor = new HttpProcessor(client, this);
                new Thread(processor.Process) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// Serves one request: the handler reads url and writes its answer to outputStream after
    /// WriteSuccess or WriteFailure.
    /// </summary>
    public class HttpProcessor
    {
        private readonly System.Net.Sockets.TcpClient client;

        private readonly HttpServer server;

        /// <summary>
        /// Path and query as requested.
        /// </summary>
        public string url;

        public StreamWriter outputStream;

        public HttpProcessor(System.Net.Sockets.TcpClient client, HttpServer server)
        {
            this.client = client;
            this.server = server;
        }

        public void Process()
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string[] request = ReadLine(stream).Split(' ');
                    url = request.Length > 1 ? request[1] : "/";
                    int length = 0;
                    string header;
                    while ((header = ReadLine(stream)) != "")
                    {
                        string[] pair = header.Split(':', 2);
                        if (pair.Length == 2 && pair[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            int.TryParse(pair[1].Trim(), out length);
                        }
                    }
                    outputStream = new StreamWriter(stream);
                    if (request[0] == "GET" && server.GetHandler != null)
                    {
                        server.GetHandler(this);
                    }
                    else if (request[0] == "POST" && server.PostHandler != null)
                    {
                        byte[] body = new byte[length];
                        stream.ReadExactly(body, 0, length);
                        server.PostHandler(this, new StreamReader(new MemoryStream(body)));
                    }
                    else
                    {
                        WriteFailure();
                    }
                    outputStream.Flush();
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message);
                }
            }
        }

        public void WriteSuccess(string contentType = "application/json")
        {
            outputStream.Write("HTTP/1.0 200 OK\r\nContent-Type: " + contentType + "\r\nConnection: close\r\n\r\n");
        }

        public void WriteFailure()
        {
            outputStream.Write("HTTP/1.0 404 File not found\r\nConnection: close\r\n\r\n");
        }

        /// <summary>
        /// One line of the request head, without its line end; empty at the end of the stream.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            List<byte> line = new List<byte>();
            int next;
            while ((next = stream.ReadByte()) != -1 && next != '\n')
            {
                if (next != '\r')
                {
                    line.Add((byte)next);
                }
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }
    }
}
