/*
 * Serves each ASP.NET request by forwarding it to a back-end server over a pooled TCP connection
 * and relaying the reply. ProcessRequest takes a connection from the first instance of the first
 * configured group and writes the request line and headers. It then writes a block of client and
 * server details and up to the first 48 KB of the body. Next it loops on one-byte commands from
 * the back end: stream response bytes, send more body, send certificate fields, map a path, or
 * finish. On DONE the connection goes back to the pool; on any failure it is closed.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Web.SessionState;
using System.Net.Sockets;
using System.Security.Principal;

namespace ZenreLor.ServletExec
{
    public class Handler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// Command bytes read one at a time in ProcessRequest's loop; any other value ends the
        /// request with an error message.
        /// </summary>
        private const int SEND_RESPONSE		= 0;
        private const int READ_POST_ARGS	= 1;
        private const int GET_CERT			= 2;
        private const int DONE				= 3;
        private const int GET_REAL_PATH		= 4;
        private const int GET_PATH_INFO		= 5;

        /// <summary>
        /// Outcome codes from the send helpers. The command loop keeps running while result is
        /// positive, which covers SUCCESS and byte counts from recvData.
        /// </summary>
        private const int SUCCESS =  1;
        private const int BAD_REQUEST = -1;
        private const int BAD_CONNECTION = -2;
        private const int CLIENT_DISCONNECTED = -3;

        /// <summary>
        /// BUFF_SIZE caps each copied chunk of body or response; FIRST_POST_ARGS (48 KB) caps the
        /// body sent up front, and anything beyond it goes out only on READ_POST_ARGS.
        /// </summary>
        private const int BUFF_SIZE = 8192;
        private const int FIRST_POST_ARGS = 49152;

        public const string PRODUCT_NAME = "BlueDragon Server JX";
        public const string COMPONENT_NAME = "Adapter";
        public const string COMPONENT_VERSION = "7.1.1.0";
        /// <summary>
        /// Built during first-request setup; Logger puts it in front of every message.
        /// </summary>
        public static string DEBUG_MSG_PREFIX;

        /// <summary>
        /// Per-object flag for the one-time setup; it is tested before and again inside the lock,
        /// so concurrent first requests on this object run setup once.
        /// </summary>
        private bool init;

        /// <summary>
        /// Reads exactly size bytes, looping because Stream.Read may return fewer than asked; a
        /// read of 0 stops early. It returns size on success or -1 on a short read, so callers test
        /// only for -1. Example: size 4 with reads of 3 then 0 gives total 3 and returns -1.
        /// </summary>
        private static int recvData(Stream stream, byte[] buffer, int offset, int size)
        {
            int total = 0;
            while (size - total > 0)
            {
                int x = stream.Read(buffer, offset + total, (size - total));
                if (x < 1)
                    break;
                total += x;
            }

            if (total != size)
            {
                Logger.Info("recvData() was asked to read " + size + 
                    " bytes, and was able to read " + total + " bytes.");
                return -1;
            }

            return total;
        }

        public void ProcessRequest(HttpContext context)
        {
            int result;
            Connection connection;
            bool firstTime = true;
            BufferedStream stream;

            if (!init)
            {
                lock (this)
                {
                    if (!init)
                    {
                        DEBUG_MSG_PREFIX = PRODUCT_NAME + ' ' + COMPONENT_NAME + ' ' + COMPONENT_VERSION;

                        Logger.init(context.Request.ApplicationPath);
                        Logger.Info(DEBUG_MSG_PREFIX + " initializing...");
                        string method = context.Request.HttpMethod;
                        string uri = context.Request.RawUrl;
                        string msg = (" The request method is " + method + ", the request URI is " + uri);
                        Logger.Info(DEBUG_MSG_PREFIX + ' ' + msg);

                        // Fills the static group list that getGroup(0) reads below; when the file
                        // is absent, a default group with one instance is added instead.
                        string prop_path = WebAdapterProperties.getPropPath();
                        WebAdapterProperties.init(prop_path);
                        init = true;
                        Logger.Info(DEBUG_MSG_PREFIX + " initialized.");
                    }
                } // lock (this)
            }


            // Only the first group is used here, and getConnection uses only its first instance.
            Group grp = WebAdapterProperties.getGroup(0);

            connection = getConnection(context, grp);
            if (connection == null)
                return;

            // Writes to the back end go through this buffered wrapper, while the command loop
            // reads straight from the NetworkStream, so each write sequence ends with Flush before
            // a reply is awaited.
            stream = new BufferedStream(connection.getClient().GetStream());

            // A pooled socket can pass the probe yet fail on write. On BAD_CONNECTION the socket
            // is closed, another is fetched, and the headers are resent, repeating until a send
            // succeeds or getConnection returns null. BAD_REQUEST gives up and returns the
            // connection to the pool.
            while ((result = sendRequestHeaders(stream, context)) != SUCCESS)
            {
                if (result == BAD_REQUEST)
                {
                    context.Response.Write("Failed to send request headers to " + PRODUCT_NAME + ".");
                    connection.free();
                    return;
                }

                connection.disconnect();
                connection = getConnection(context, grp);
                if (connection == null)
                    return;
                stream = new BufferedStream(connection.getClient().GetStream());
            }

            bool done = false;
            try
            {
                if (!sendAddlInfo(stream, context))
                {
                    context.Response.Write("Failed to send additional request info to " + PRODUCT_NAME + ".");
                    connection.disconnect();
                    return;
                }

                // SUCCESS also covers a request with no body; this chunk is capped at
                // FIRST_POST_ARGS.
                result = sendFirstPostArgs(stream, context);
                if (result == CLIENT_DISCONNECTED)
                {
                    context.Response.Write("Failed to read first post args from client.");
                    connection.disconnect();
                    return;
                }

                if (result == BAD_CONNECTION)
                {
                    context.Response.Write("Failed to send first post args to " + PRODUCT_NAME + ".");
                    connection.disconnect();
                    return;
                }

                // Each pass reads one command byte and handles it; the loop stops on DONE or when
                // result is zero or below. A big-endian 4-byte length follows most commands and is
                // read into recvBuf.
                do
                {
                    int len = 0;
                    int total = 0;

                    NetworkStream inStream = connection.getClient().GetStream();
                    byte[] recvBuf = new byte[4];

                    byte[] byte_buf = new byte[BUFF_SIZE];
                    result = recvData(inStream, byte_buf, 0, 1);
                    if (result == -1)
                    {
                        string errorMsg = "Failed to read command byte from " + PRODUCT_NAME + ".";
                        string method = context.Request.HttpMethod;
                        string uri = context.Request.RawUrl;
                        string msg = ("The request method was " + method + ", the request URI was " + uri);
                        Logger.Info(DEBUG_MSG_PREFIX + errorMsg);
                        Logger.Info(DEBUG_MSG_PREFIX + msg);

                        context.Response.Write(errorMsg);
                        context.Response.Write(msg);
                        connection.disconnect();
                        return;
                    }

                    int command = byte_buf[0];
                    switch (command)
                    {
                        case SEND_RESPONSE:
                            result = recvData(inStream, recvBuf, 0, 4);
                            if (result == -1)
                            {
                                context.Response.Write("Failed to read length from " + PRODUCT_NAME + ".");
                                connection.disconnect();
                                return;
                            }

                            // The first SEND_RESPONSE block is the status line and headers, which
                            // are parsed into the ASP.NET response. Each later block is body
                            // bytes, copied and flushed to the client as they arrive.
                            len = ConvertBytesToInt(recvBuf);

                            if (firstTime)
                            {
                                // If header parsing fails, result becomes CLIENT_DISCONNECTED,
                                // ending the loop and closing the connection.
                                if (!sendResponseHeader(context, connection, len))
                                    result = CLIENT_DISCONNECTED;
                                else
                                    firstTime = false;
                            }

                            else
                            {
                                byte[] writeBuf = new byte[BUFF_SIZE];
                                // Example: len 20000 is copied as 8192, 8192, then 3616 bytes.
                                while (total < len)
                                {
                                    int buffsize = writeBuf.Length;
                                    if (buffsize > len - total)
                                        buffsize = len - total;

                                    result = recvData(inStream, writeBuf, 0, buffsize);
                                    if (result == -1)
                                    {
                                        context.Response.Write("Failed to read response data from " + PRODUCT_NAME + ".");
                                        connection.disconnect();
                                        return;
                                    }

                                    context.Response.OutputStream.Write(writeBuf, 0, result);
                                    context.Response.Flush();
                                    total += result;

                                }
                            }
                            break;

                        case READ_POST_ARGS:
                            result = recvData(inStream, recvBuf, 0, 4);
                            if (result == -1)
                            {
                                context.Response.Write("Failed to read length (of remaining post args) from " + PRODUCT_NAME + ".");
                                connection.disconnect();
                                return;
                            }

                            len = ConvertBytesToInt(recvBuf);

                            // The back end names how many more body bytes it wants, and
                            // sendPostArgs reads exactly that many from the client.
                            result = sendPostArgs(stream, context, len);
                            if (result == CLIENT_DISCONNECTED)
                            {
                                context.Response.Write("Failed to read remaining post args from client.");
                                connection.disconnect();
                                return;
                            }

                            if (result == BAD_CONNECTION)
                            {
                                context.Response.Write("Failed to send (remaining) post args to " + PRODUCT_NAME + ".");
                                connection.disconnect();
                                return;
                            }
                            break;

                        // Replies with client-certificate fields as
                        // &DN#subject&IN#issuer&SN#serial, each part present only when non-empty,
                        // and ends with &END&. The fields are sent only when the low bit of the
                        // first CERT_FLAGS character is set; otherwise the reply is just &END&.
                        case GET_CERT:
                            string strToSend = "";

                            string certFlags = context.Request.ServerVariables["CERT_FLAGS"];
                            if (certFlags != null && certFlags.Length > 0 && (certFlags[0] & 0x1) == 0x1)
                            {
                                string subject = context.Request.ServerVariables["CERT_SUBJECT"];
                                if (subject != null && subject.Length > 0)
                                    strToSend += ("&DN#" + subject);

                                string issuer = context.Request.ServerVariables["CERT_ISSUER"];
                                if (issuer != null && issuer.Length > 0)
                                    strToSend += ("&IN#" + issuer);

                                string serNum = context.Request.ServerVariables["CERT_SERIALNUMBER"];
                                if (serNum != null && serNum.Length > 0)
                                {
                                    strToSend += "&SN#";
                                    // Dashes are dropped, so a serial 0a-1b-2c is sent as 0a1b2c.
                                    for (int i = 0; i < serNum.Length; i++)
                                    {
                                        if (serNum[i] != '-')
                                            strToSend += serNum[i];
                                    }
                                }
                            }

                            strToSend += "&END&";
                            byte[] send = Encoding.ASCII.GetBytes(strToSend);
                            stream.Write(send, 0, send.Length);
                            stream.Flush();

                            break;

                        // Reads a length-prefixed path, maps it with MapPath, and writes the
                        // physical path back followed by \r\n\r\n as terminator. Bytes and chars
                        // are converted by plain casts, so each char sent keeps only its low 8
                        // bits.
                        case GET_REAL_PATH:
                            result = recvData(inStream, recvBuf, 0, 4);
                            if (result == -1)
                            {
                                context.Response.Write("Failed to read length from " + PRODUCT_NAME + ".");
                                connection.disconnect();
                                return;
                            }

                            len = ConvertBytesToInt(recvBuf);
						
                            byte[] realPathBytes = new byte[len];
                            result = recvData(inStream, realPathBytes, 0, realPathBytes.Length);
                            if (result == -1)
                            {
                                context.Response.Write("Failed to read realPath url from " + PRODUCT_NAME + ".");
                                connection.disconnect();
                                return;
                            }

                            char[] realPath = new char[realPathBytes.Length];
                            for (int i = 0; i < realPath.Length; i++)
                                realPath[i] = (char)realPathBytes[i];

                            string relPath = new string(realPath);
                            string physicalPath = context.Request.MapPath(relPath);
						

                            byte[] toSend = new byte[physicalPath.Length];
                            char[] tmpArray = physicalPath.ToCharArray();
                            for (int i = 0; i < tmpArray.Length; i++)
                                toSend[i] = (byte)tmpArray[i];
						
                            stream.Write(toSend, 0, toSend.Length);

                            byte[] newline = Encoding.ASCII.GetBytes("\r\n\r\n");
                            stream.Write(newline, 0, newline.Length);

                            // A flush failure is reported to the client and sets BAD_CONNECTION,
                            // which ends the loop and closes the connection.
                            try
                            {
                                stream.Flush();
                            }
                            catch (IOException)
                            {
                                context.Response.Write("Unable to flush realPath to java side of " + PRODUCT_NAME + " during GET_REAL_PATH callback.");
                                result = BAD_CONNECTION;
                            }

                            break;

                        // This is the only path that sets done, and so the only one after which
                        // the connection is returned to the pool.
                        case DONE:
                            done = true;
                            break;

                        // CLIENT_DISCONNECTED is used here as a non-positive value that stops the
                        // loop.
                        default:
                            context.Response.Write("Received unknown command from " + PRODUCT_NAME + ".");
                            result = CLIENT_DISCONNECTED;
                            break;
                    }

                } while (result > 0 && !done);
            }
            catch (Exception)
            {
                // An exception from the backend's stream or its status line closes the
                // connection before passing on, as every other failure above does.
                connection.disconnect();
                throw;
            }

            if (done)
                connection.free();
            else
                connection.disconnect();
        }


        /// <summary>
        /// Asks the group's first instance for a pooled or newly opened socket. A SocketException
        /// while opening is written to the client and turned into null, which ProcessRequest treats
        /// as the end of the request.
        /// </summary>
        private Connection getConnection(HttpContext context, Group grp)
        {
            Instance instance = grp.getInstance(0);

            try
            {
                return instance.getNextConnection();
            }
            catch (SocketException e)
            {
                context.Response.Write("Failed to open socket - " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes a request head: method, raw URL and protocol on one line, then each header as
        /// "Name: value", then a blank line, e.g. "GET /x?a=1 HTTP/1.1". ASCII encoding turns
        /// non-ASCII characters into '?'.
        /// </summary>
        private int sendRequestHeaders(BufferedStream stream, HttpContext context)
        {
            // Send request method
            try
            {
                byte[] tmp;
                tmp = Encoding.ASCII.GetBytes(context.Request.HttpMethod);
                stream.Write(tmp, 0, tmp.Length);

                //Send request URI - Context Path + Servlet Path + Path Info + Query String
                string uri = context.Request.RawUrl;

                if (uri == null)
                    return BAD_REQUEST;

                tmp = Encoding.ASCII.GetBytes(" " + uri + " ");
                stream.Write(tmp, 0, tmp.Length);

                //Send Protocol
                String proto = context.Request.ServerVariables["SERVER_PROTOCOL"];
                tmp = Encoding.ASCII.GetBytes(proto);
                stream.Write(tmp, 0, tmp.Length);

                tmp = Encoding.ASCII.GetBytes("\r\n");
                stream.Write(tmp, 0, tmp.Length);

                //Send Headers
                foreach (String name in context.Request.Headers.AllKeys)
                {
                    string value = context.Request.Headers[name];
                    tmp = Encoding.ASCII.GetBytes(name + ": " + value + "\r\n");
                    stream.Write(tmp, 0, tmp.Length);
                }
                tmp = Encoding.ASCII.GetBytes("\r\n");
                stream.Write(tmp, 0, tmp.Length);

                stream.Flush();

                return SUCCESS;
            }
            catch (IOException)
            {
                return BAD_CONNECTION;
            }
        }

        /// <summary>
        /// Writes one CRLF-terminated line per value in a fixed order: client address, host and
        /// port; server name, port and software; the secure flag as True or False. For secure
        /// requests it adds a cipher placeholder and the certificate key size, then the user,
        /// realPath= and pathInfo= lines and a closing blank line. Only the flush is guarded, so a
        /// write exception propagates to ProcessRequest's catch.
        /// </summary>
        private bool sendAddlInfo(BufferedStream stream, HttpContext context)
        {
            byte[] tmp;
            // This is how getRemoteAddr() in ServletExec-speak is mapped to .NET
            tmp = Encoding.ASCII.GetBytes(context.Request.UserHostAddress + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            // This is how getRemoteHost() in ServletExec-speak is mapped to .NET
            tmp = Encoding.ASCII.GetBytes(context.Request.UserHostName + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            // This is how getRemotePort() in ServletExec-speak is mapped to .NET
            tmp = Encoding.ASCII.GetBytes(context.Request.ServerVariables["REMOTE_PORT"] + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            //Server Name
            tmp = Encoding.ASCII.GetBytes(context.Request.ServerVariables["SERVER_NAME"] + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            //Server Port
            tmp = Encoding.ASCII.GetBytes(context.Request.ServerVariables["SERVER_PORT"] + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            //Server Software
            tmp = Encoding.ASCII.GetBytes(context.Request.ServerVariables["SERVER_SOFTWARE"] + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            //Secure
            tmp = Encoding.ASCII.GetBytes(context.Request.IsSecureConnection + "\r\n");
            stream.Write(tmp, 0, tmp.Length);


            if (context.Request.IsSecureConnection)
            {
                //Cipher Suite (this is not available from IHS)
                string cipher = "null";

                tmp = Encoding.ASCII.GetBytes(cipher + "\r\n");
                stream.Write(tmp, 0, tmp.Length);

                //Cipher Key Size
                int cipherKeySize = context.Request.ClientCertificate.KeySize;
                tmp = Encoding.ASCII.GetBytes(cipherKeySize + "\r\n");
                stream.Write(tmp, 0, tmp.Length);
            }

            //Get user principal
            string remoteUser = context.Request.ServerVariables["REMOTE_USER"];
            // A missing or blank user is sent as the literal text null, so the line is never
            // empty.
            if (remoteUser == null || remoteUser.Trim().Equals(""))
                remoteUser = "null";
            tmp = Encoding.ASCII.GetBytes(remoteUser + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            // realPath
            string realPath = context.Request.PhysicalPath;
            tmp = Encoding.ASCII.GetBytes("realPath=" + realPath + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            // pathInfo
            string pathInfo = context.Request.PathInfo;
            // A missing or blank path info is replaced with a fixed marker value.
            if (pathInfo == null || pathInfo.Trim().Equals(""))
                pathInfo = "com.nac.null";
            tmp = Encoding.ASCII.GetBytes("pathInfo=" + pathInfo + "\r\n");
            stream.Write(tmp, 0, tmp.Length);

            tmp = Encoding.ASCII.GetBytes("\r\n");
            stream.Write(tmp, 0, tmp.Length);

            try
            {
                stream.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// A ContentLength of zero or less means there is no body, and SUCCESS is returned with
        /// nothing written. Example: a 100000-byte body sends 49152 bytes here and leaves 50848 for
        /// READ_POST_ARGS.
        /// </summary>
        private int sendFirstPostArgs(BufferedStream stream, HttpContext context)
        {
             int length = context.Request.ContentLength;
            if (length <= 0)
                return SUCCESS;

            int maxlength;
            if (length < FIRST_POST_ARGS)
                maxlength = length;
            else
                maxlength = FIRST_POST_ARGS;

            return sendPostArgs(stream, context, maxlength);
        }

        /// <summary>
        /// Copies exactly length body bytes from the client to the back end in reads of at most
        /// BUFF_SIZE. A read returning 0 means the client body ended early and gives
        /// CLIENT_DISCONNECTED; only the final flush is caught as BAD_CONNECTION.
        /// </summary>
        private int sendPostArgs(BufferedStream stream, HttpContext context, int length)
        {
            byte[] buffer = new byte[BUFF_SIZE];
            int readsize;
            int count = length;
            while (count > 0)
            {
                if (count > BUFF_SIZE)
                    readsize = BUFF_SIZE;
                else
                    readsize = count;

                int curlen = context.Request.InputStream.Read(buffer, 0, readsize);
                if (curlen > 0)
                    stream.Write(buffer, 0, curlen);
                else
                    return CLIENT_DISCONNECTED;

                count -= curlen;
            }

            try
            {
                stream.Flush();
                return SUCCESS;
            }
            catch (IOException)
            {
                return BAD_CONNECTION;
            }
        }


        /// <summary>
        /// Reads the len-byte header block into the ASP.NET response: the three characters after
        /// the first space become the status code, and each later line with a colon becomes a
        /// header. Example: for "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\n", the space is
        /// at 8 and the status is 200. The scan stops at the '\r' at 15, and header text runs from
        /// 17 up to the last two bytes.
        /// </summary>
        private bool sendResponseHeader(HttpContext context, Connection connection, int len)
        {
            int result;

            NetworkStream inStream = connection.getClient().GetStream();

            byte[] buf = new byte[len];
            result = recvData(inStream, buf, 0, len);
            if (result == -1)
                return false;

            // Find the status code.
            string statusCode = "";
            int index = 0;
            while (index < len && (buf[index] != ' '))
                index++;

            index++; // skip the space;

            // At least three bytes must follow the space for the status code to be read.
            if (index >= len - 2)
                return false;

            int i = 0;
            while (i < 3)
            {
                statusCode += (char)buf[i + index];
                i++;
            }

            // Int32.Parse throws on a non-numeric status; ProcessRequest's catch then closes the
            // connection and rethrows.
            int val = Int32.Parse(statusCode);
            if (val > 0)
                context.Response.StatusCode = val;

            while (index < len && (buf[index] != '\r'))
                index++;

            // After stepping back one, index + 3 is the byte just past the \r\n that ends the
            // status line.
            index--; // skip the '\r'

            if (index == len)
                return false;

            string headers = "";
            for (i = index + 3; i < (buf.Length - 2); i++)
            {
                headers += (char)buf[i];
            }
			
            String[] lines = headers.Split("\n".ToCharArray());
            for (i = 0; i < lines.Length; i++)
            {
                int pos = lines[i].IndexOf(':');
                if (pos != -1)
                {
                    string key = lines[i].Substring(0, pos);
                    // The length pos + 2 drops the trailing '\r' left by splitting on '\n', and
                    // Trim removes the space after the colon. Lines without a colon, such as the
                    // empty last one, are skipped.
                    string value = lines[i].Substring(pos + 1, lines[i].Length - (pos + 2));
                    context.Response.AppendHeader(key, value.Trim());
                }
            }

            return true;
        }

        /// <summary>
        /// Decodes a big-endian 32-bit value: bytes 0,0,1,2 give 258.
        /// </summary>
        private static int ConvertBytesToInt(byte[] bytes)
        {
            return bytes[3] +
                (bytes[2] << 8) +
                (bytes[1] << 16) +
                (bytes[0] << 24);
        }

        /// <summary>
        /// Decodes a big-endian 16-bit value: bytes 1,0 give char 256.
        /// </summary>
        private static char ConvertBytesToChar(byte[] bytes)
        {
            return (char)(bytes[1] + (bytes[0] << 8));
        }

        /// <summary>
        /// Returns the name of the Windows account the current thread runs as, or null if
        /// GetCurrent gives null.
        /// </summary>
        public static string getCurrentUser()
        {
            WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent();
            if (id == null)
                return null;
            return id.Name;
        }

        /// <summary>
        /// True lets ASP.NET reuse one Handler object, so the requests it serves share its init
        /// flag and lock.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

    }
}
