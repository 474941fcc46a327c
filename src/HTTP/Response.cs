/*
 * Reads the status line and headers of an HTTP response from a stream and leaves the stream for
 * the caller to read the body.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Net;

namespace Launchie.HTTP
{
    public class Response
    {
        public WebHeaderCollection Headers;
        public Stream ResponseStream;
 

        public Response(Stream stream)
        {
            if (stream != null)
            {
                BinaryReader reader = new BinaryReader(stream);

                string s = "";
                char c = '\0';
                byte state = 0;

                do
                {
                    // state counts consecutive matches of \r\n\r\n. Even states expect '\r' and
                    // odd ones '\n'. Any miss resets it to 0, and state 4 marks the blank line
                    // that ends the headers.
                    if ((state % 2) == 0 && (c = reader.ReadChar()) == '\r' || (state % 2) == 1 && (c = reader.ReadChar()) == '\n')
                        state++;
                    else state = 0;
                    s += c;
                } while (state != 4);

                ResponseStream = stream;
                Headers = new WebHeaderCollection();

                string[] lines = s.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    // The status line is skipped; each other line splits at its first colon, so
                    // the value keeps any leading space.
                    if (lines[0] != line)
                    {
                        string[] nv = line.Split(new string[] { ":" }, 2,StringSplitOptions.None);
                        Headers.Add(nv[0], nv[1]);
                    }
                }
            }
        }
    }
}
