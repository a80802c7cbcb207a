// Stand-in for the backend servlet engine that ZenreLor.ServletExec.Handler forwards requests to;
// the real engine can't be had here. It speaks the engine's side of the protocol as Handler.cs
// sends and reads it, and answers each request with an echo of what it received.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;

namespace ZenreLor.ServletExec.Stubs
{
    public class Backend
    {
        private const int SEND_RESPONSE		= 0;
        private const int READ_POST_ARGS	= 1;
        private const int GET_CERT			= 2;
        private const int DONE				= 3;
        private const int GET_REAL_PATH		= 4;

        private const int FIRST_POST_ARGS = 49152;

        /// <summary>
        /// Listens on 127.0.0.1 at the port given as the only argument, one thread a connection.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = Int32.Parse(args[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Backend stand-in listening on 127.0.0.1:" + port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(new ParameterizedThreadStart(serve));
                thread.IsBackground = true;
                thread.Start(client);
            }
        }

        // The adapter pools its connections, so one connection carries many requests until the
        // adapter closes it.
        private static void serve(object obj)
        {
            TcpClient client = (TcpClient)obj;
            try
            {
                NetworkStream outStream = client.GetStream();
                BufferedStream inStream = new BufferedStream(outStream);
                while (serveRequest(inStream, outStream))
                {
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Returns false when the adapter closed the connection before a request began.
        /// </summary>
        private static bool serveRequest(Stream inStream, Stream outStream)
        {
            ArrayList head = readLines(inStream);
            if (head == null)
                return false;
            ArrayList addlInfo = readLines(inStream);

            int length = 0;
            for (int i = 1; i < head.Count; i++)
            {
                string line = (string)head[i];
                int pos = line.IndexOf(':');
                if (pos > 0 && line.Substring(0, pos).Trim().ToLower() == "content-length")
                    length = Int32.Parse(line.Substring(pos + 1).Trim());
            }

            // The adapter sends at most FIRST_POST_ARGS bytes of the body unasked.
            byte[] body = new byte[length];
            int first = Math.Min(length, FIRST_POST_ARGS);
            readFully(inStream, body, 0, first);
            if (length > first)
            {
                sendCommand(outStream, READ_POST_ARGS, length - first);
                readFully(inStream, body, first, length - first);
            }

            string uri = ((string)head[0]).Split(' ')[1];
            int query = uri.IndexOf('?');
            if (query != -1)
                uri = uri.Substring(0, query);
            byte[] uriBytes = Encoding.ASCII.GetBytes(uri);
            sendCommand(outStream, GET_REAL_PATH, uriBytes.Length);
            outStream.Write(uriBytes, 0, uriBytes.Length);
            string realPath = readUntil(inStream, "\r\n\r\n");
            realPath = realPath.Substring(0, realPath.Length - 4);

            outStream.WriteByte(GET_CERT);
            string cert = readUntil(inStream, "&END&");

            string status = "404 Not Found";
            if (File.Exists(realPath) || Directory.Exists(realPath))
                status = "200 OK";
            string responseHead = "HTTP/1.1 " + status + "\r\n" +
                "Content-Type: text/plain\r\n" +
                "X-Received-Length: " + length + "\r\n\r\n";

            MemoryStream echo = new MemoryStream();
            writeText(echo, String.Join("\r\n", (string[])head.ToArray(typeof(string))) + "\r\n\r\n");
            writeText(echo, String.Join("\r\n", (string[])addlInfo.ToArray(typeof(string))) + "\r\n\r\n");
            writeText(echo, realPath + "\r\n" + cert + "\r\n");
            echo.Write(body, 0, body.Length);

            sendBlock(outStream, Encoding.ASCII.GetBytes(responseHead));
            sendBlock(outStream, echo.ToArray());
            outStream.WriteByte(DONE);
            outStream.Flush();
            return true;
        }

        /// <summary>
        /// CRLF-terminated lines up to a blank one; null when the stream ends before any byte.
        /// </summary>
        private static ArrayList readLines(Stream stream)
        {
            ArrayList lines = new ArrayList();
            while (true)
            {
                StringBuilder line = new StringBuilder();
                int b;
                while ((b = stream.ReadByte()) != '\n')
                {
                    if (b == -1)
                    {
                        if (lines.Count == 0 && line.Length == 0)
                            return null;
                        throw new IOException("Connection closed within a request");
                    }
                    line.Append((char)b);
                }

                string text = line.ToString().TrimEnd('\r');
                if (text.Length == 0)
                    return lines;
                lines.Add(text);
            }
        }

        // Reads up to and including the marker.
        private static string readUntil(Stream stream, string marker)
        {
            StringBuilder text = new StringBuilder();
            while (!text.ToString().EndsWith(marker))
            {
                int b = stream.ReadByte();
                if (b == -1)
                    throw new IOException("Connection closed within a request");
                text.Append((char)b);
            }
            return text.ToString();
        }

        private static void readFully(Stream stream, byte[] buffer, int offset, int size)
        {
            while (size > 0)
            {
                int x = stream.Read(buffer, offset, size);
                if (x < 1)
                    throw new IOException("Connection closed within a request body");
                offset += x;
                size -= x;
            }
        }

        // A command byte and a 4-byte big-endian number, as Handler's ConvertBytesToInt reads it.
        private static void sendCommand(Stream stream, int command, int value)
        {
            byte[] buf = new byte[5];
            buf[0] = (byte)command;
            buf[1] = (byte)(value >> 24);
            buf[2] = (byte)(value >> 16);
            buf[3] = (byte)(value >> 8);
            buf[4] = (byte)value;
            stream.Write(buf, 0, buf.Length);
        }

        private static void sendBlock(Stream stream, byte[] data)
        {
            sendCommand(stream, SEND_RESPONSE, data.Length);
            stream.Write(data, 0, data.Length);
        }

        private static void writeText(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
