/*
 * Sends a minimal HTTP/1.1 request over a raw TCP socket and hands the open stream to Response,
 * which parses the headers. Callers set Headers and Timeout before GetResponse, read the body from
 * the Response, then call Close.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Net;

namespace Launchie.HTTP
{
    public class Request
    {
        private string method = "GET";
        private Uri uri;
        private TcpClient client;
        public WebHeaderCollection Headers;
        public int Timeout;

        public Request(string uri)
        {
            this.uri = new Uri(uri);
        }

        public Request (Uri uri)
        {
            this.uri = uri;
        }

        public Request(string uri, string method)
        {
            this.uri = new Uri(uri);
            this.method = method;
        }

        public Request(Uri uri, string method)
        {
            this.uri = uri;
            this.method = method;
        }

        public Response GetResponse()
        {
            try
            {
                client = new TcpClient();
                // Timeout is in milliseconds and applies to each send and receive; the default 0
                // means no limit.
                client.Client.ReceiveTimeout = client.Client.SendTimeout = Timeout;
                client.Connect(uri.Host, uri.Port);

                NetworkStream stream = client.GetStream();
                BinaryWriter writer = new BinaryWriter(stream);
                // Only the path and query go on the request line; the host goes in the Host header
                // below.
                writer.Write(Encoding.ASCII.GetBytes(method.ToUpper() + " " + uri.PathAndQuery + " HTTP/1.1\r\n"));
                writer.Write(Encoding.ASCII.GetBytes("Host:" + uri.Host + "\r\n"));

                if (Headers != null)
                    foreach(string key in Headers.AllKeys)
                        writer.Write(Encoding.ASCII.GetBytes(key.ToLower()+ ":" + Headers[key] + "\r\n"));

                writer.Write(Encoding.ASCII.GetBytes("\r\n"));

                return new Response(stream);
            }
            catch (SocketException e)
            {
                // Socket failures surface as HTTPException whose message is the error code name;
                // other exceptions pass through unchanged.
                throw new HTTPException(e.SocketErrorCode.ToString());
            }
        }

        public void Close()
        {
            client.Close();
        }
    }
}
