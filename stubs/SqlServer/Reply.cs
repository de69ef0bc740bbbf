using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// The TDS tokens of one answer, in the order they are written.
    /// </summary>
    public class Reply
    {
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public Reply()
        {
            writer = new BinaryWriter(stream);
        }

        public byte[] ToArray()
        {
            return stream.ToArray();
        }

        /// <summary>
        /// VERSION, then ENCRYPTION answered 02: not supported, so the client does not start TLS.
        /// </summary>
        public void PreLogin()
        {
            writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
        }

        /// <summary>
        /// The collation ENVCHANGE (without it the client fails every nvarchar parameter), then
        /// LOGINACK for TDS 7.4.
        /// </summary>
        public void LoginAck()
        {
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            writer.Write(Collation);
            writer.Write((byte)0);
            var name = Encoding.Unicode.GetBytes("stand-in");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + name.Length));
            writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
            writer.Write(name);
            writer.Write(new byte[] { 11, 0, 0, 0 });
        }

        public void Done(int status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write((ushort)status);
            writer.Write((ushort)0);
            writer.Write(rowCount);
        }

        /// <summary>
        /// An ERROR (0xAA) or INFO (0xAB) token; PRINT sends INFO with class 0.
        /// </summary>
        public void Message(byte token, int number, byte errorClass, string text)
        {
            writer.Write(token);
            writer.Write((ushort)(14 + text.Length * 2));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(errorClass);
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            writer.Write((ushort)0);
            writer.Write(1);
        }

        /// <summary>
        /// A result set. SQLite types its values one by one, so each column takes the type that
        /// fits all of its values: int, bigint when one does not fit int, float, else nvarchar.
        /// </summary>
        public void Rows(SqliteDataReader reader)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var types = new char[reader.FieldCount];
            writer.Write((byte)0x81);
            writer.Write((ushort)types.Length);
            for (var i = 0; i < types.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(value => value != DBNull.Value).ToList();
                types[i] = values.Count == 0 || !values.All(value => value is long || value is double) ? 's'
                    : values.Any(value => value is double) ? 'f'
                    : values.All(value => (long)value == (int)(long)value) ? 'i' : 'l';
                // User type, nullable flag, then the type: nvarchar(4000), float or int / bigint.
                writer.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                writer.Write(types[i] == 's' ? new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation).ToArray()
                    : new byte[] { (byte)(types[i] == 'f' ? 0x6D : 0x26), (byte)(types[i] == 'i' ? 4 : 8) });
                var name = reader.GetName(i);
                writer.Write((byte)name.Length);
                writer.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (var row in rows)
            {
                writer.Write((byte)0xD1);
                for (var i = 0; i < types.Length; i++)
                {
                    var data = row[i] == DBNull.Value ? new byte[0]
                        : types[i] == 's' ? Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture))
                        : types[i] == 'i' ? BitConverter.GetBytes((int)(long)row[i])
                        : types[i] == 'l' ? BitConverter.GetBytes((long)row[i]) : BitConverter.GetBytes(Convert.ToDouble(row[i]));
                    // A NULL is length 0xFFFF for nvarchar and 0 for the others.
                    if (types[i] == 's') writer.Write((ushort)(row[i] == DBNull.Value ? 0xFFFF : data.Length));
                    else writer.Write((byte)data.Length);
                    writer.Write(data);
                }
            }
            Done(0x11, rows.Count);
        }
    }
}
