// Stand-in for SQL Server, so the library's SqlConnections have a server on a machine without one.
// It is not SQL Server: it speaks only the part of TDS that System.Data.SqlClient needs with
// encryption off, checks no login, and hands the SQL to SQLite (see Session).
// Usage: SqlServer <port> <data folder>; it listens on 127.0.0.1 at that port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.CreateDirectory(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[1])) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, string folder)
        {
            using (client)
            using (var session = new Session(folder))
            {
                try
                {
                    while (true)
                    {
                        byte[] request;
                        var type = Receive(client.GetStream(), out request);
                        var headers = BitConverter.ToInt32(request, 0);
                        var reply = new Reply();
                        if (type == 0x12) reply.PreLogin();
                        else if (type == 0x10) Login(request, session, reply);
                        else if (type == 0x01) session.Run(Encoding.Unicode.GetString(request, headers, request.Length - headers), new List<KeyValuePair<string, object>>(), reply);
                        else if (type == 0x03) Rpc(request, headers, session, reply);
                        else reply.Done(0x20, 0);
                        Send(client.GetStream(), reply.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    // A closed connection ends the loop; anything else is shown and ends only it.
                    if (!(ex is IOException)) Console.Error.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// One client message: packets read until the one with the end-of-message bit.
        /// </summary>
        private static int Receive(Stream stream, out byte[] message)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header, 0, 8);
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data, 0, data.Length);
                body.Write(data, 0, data.Length);
            } while ((header[1] & 1) == 0);
            message = body.ToArray();
            return header[0];
        }

        private static void Send(Stream stream, byte[] message)
        {
            for (var offset = 0; offset < message.Length; offset += 4088)
            {
                var length = Math.Min(4088, message.Length - offset);
                var header = new byte[] { 4, (byte)(offset + length == message.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 };
                stream.Write(header, 0, 8);
                stream.Write(message, offset, length);
            }
        }

        /// <summary>
        /// LOGIN7: only the database is read (offset and length in characters at bytes 68 and 70).
        /// </summary>
        private static void Login(byte[] request, Session session, Reply reply)
        {
            var length = BitConverter.ToUInt16(request, 70);
            try
            {
                session.Use(length == 0 ? "master" : Encoding.Unicode.GetString(request, BitConverter.ToUInt16(request, 68), length * 2));
                reply.LoginAck();
                reply.Done(0, 0);
            }
            catch (Exception ex)
            {
                reply.Message(0xAA, 4060, 11, ex.Message);
                reply.Done(2, 0);
            }
        }

        /// <summary>
        /// An RPC of sp_executesql: the statement, the parameter declarations, then the values,
        /// of which int and nvarchar (up to 4000 characters) are read.
        /// </summary>
        private static void Rpc(byte[] request, int position, Session session, Reply reply)
        {
            position += BitConverter.ToUInt16(request, position) == 0xFFFF ? 6 : 4 + 2 * BitConverter.ToUInt16(request, position);
            var values = new List<KeyValuePair<string, object>>();
            while (position < request.Length)
            {
                var name = Encoding.Unicode.GetString(request, position + 1, request[position] * 2);
                position += 2 + request[position] * 2;
                var type = request[position];
                object value = null;
                if (type == 0x26)
                {
                    var length = request[position + 2];
                    if (length > 0) value = length == 4 ? (object)BitConverter.ToInt32(request, position + 3) : BitConverter.ToInt64(request, position + 3);
                    position += 3 + length;
                }
                else if (type == 0xE7 && BitConverter.ToUInt16(request, position + 1) != 0xFFFF)
                {
                    var length = BitConverter.ToUInt16(request, position + 8);
                    if (length != 0xFFFF) value = Encoding.Unicode.GetString(request, position + 10, length);
                    position += 10 + (length == 0xFFFF ? 0 : length);
                }
                else throw new IOException(string.Format("Parameter type 0x{0:X2} is not supported", type));
                values.Add(new KeyValuePair<string, object>(name, value));
            }
            session.Run((string)values[0].Value, values.GetRange(2, values.Count - 2), reply);
        }
    }
}
