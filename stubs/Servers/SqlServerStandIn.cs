// Stand-in for SQL Server, which can't be had here: a TDS listener on 127.0.0.1 that accepts the
// login and runs the two stored procedures of src/QuickWebSchema.sql on an in-memory table, as
// that schema does. Any other procedure is answered with error 2812. It prints each row that it
// writes or changes as one line. While Unreachable is set, it drops each connection, as an outage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QuickWebConnector.Stubs {
    public class SqlServerStandIn {
        static readonly string[] _paymentColumns = { "RequestPaymentId", "QuickWebSingleUseToken", "CustomerReferenceNumber", "CurrencyCode",
            "PrincipalAmount", "PaymentReference", "AccountType", "RegisterPaymentAccount", "Portal", "PortalSave", "RunID", "JobGuid",
            "UserGuid", "LogGuid", "AnswerFileGuid", "JSON", "RequestedDate", "Request" };
        static readonly string[] _nullDefaults = { "CustomerReferenceNumber", "CurrencyCode", "PaymentReference", "AccountType", "RegisterPaymentAccount", "JSON" };

        readonly TcpListener _listener;

        /// <summary>
        /// The payment request table: one row a request, column name to value (null for NULL).
        /// </summary>
        public List<Dictionary<string, object>> Rows { get; } = new List<Dictionary<string, object>>();

        public bool Unreachable { get; set; }

        public SqlServerStandIn(int port) {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() => {
                while (true) {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public Dictionary<string, object> FindRow(Guid requestPaymentId) {
            lock (Rows) {
                return Rows.FirstOrDefault(r => requestPaymentId.Equals(r["RequestPaymentId"]));
            }
        }

        void Serve(TcpClient client) {
            using (client)
            using (var stream = client.GetStream()) {
                try {
                    while (true) {
                        byte[] body;
                        byte type = ReadMessage(stream, out body);
                        // While Unreachable is set, the connection is still accepted and one
                        // message is read before it is closed, so the client sees a dropped
                        // connection rather than a refused one.
                        if (Unreachable) {
                            return;
                        }
                        else if (type == 0x12) {
                            Send(stream, PreLogin());
                        }
                        else if (type == 0x10) {
                            // Any login message is acknowledged without its user name or password
                            // being checked, unlike SQL Server, which rejects a login that does
                            // not match.
                            Send(stream, Tokens(LoginAck));
                        }
                        else if (type == 0x03) {
                            Send(stream, Rpc(body));
                        }
                        else {
                            // A SQL batch or any other message type is not run; it only gets a
                            // DONE token with no results, where SQL Server would execute it.
                            Send(stream, Tokens(w => Done(w, 0xFD, 0)));
                        }
                    }
                }
                catch (IOException) {
                    // The client closed the connection.
                }
            }
        }

        static byte ReadMessage(Stream stream, out byte[] body) {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do {
                ReadFully(stream, header);
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                ReadFully(stream, part);
                message.Write(part, 0, part.Length);
            } while ((header[1] & 0x01) == 0);
            body = message.ToArray();
            return header[0];
        }

        static void ReadFully(Stream stream, byte[] buffer) {
            for (int read = 0, n; read < buffer.Length; read += n) {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) {
                    throw new EndOfStreamException();
                }
            }
        }

        /// <summary>
        /// Sends an answer (type 0x04) in packets of at most 4096 bytes.
        /// </summary>
        static void Send(Stream stream, byte[] body) {
            byte packetId = 1;
            int offset = 0;
            do {
                int length = Math.Min(4088, body.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == body.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Array.Copy(body, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < body.Length);
        }

        /// <summary>
        /// VERSION, ENCRYPTION not supported, INSTOPT, THREADID, MARS off.
        /// </summary>
        static byte[] PreLogin() {
            // The second option answers that encryption is not supported, so the client goes on
            // without TLS, where SQL Server, which supports encryption, would not answer 0x02.
            byte[][] data = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var body = new List<byte>();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++) {
                body.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[i].Length });
                offset += data[i].Length;
            }
            body.Add(0xFF);
            foreach (var d in data) {
                body.AddRange(d);
            }
            return body.ToArray();
        }

        static void LoginAck(BinaryWriter w) {
            Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, "QuickWeb"); BVarChar(t, "master"); });
            Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, "4096"); });
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); t.Write((byte)0); });
            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 16, 0, 0, 0 }); });
            Done(w, 0xFD, 0);
        }

        byte[] Rpc(byte[] body) {
            var r = new BinaryReader(new MemoryStream(body), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            string procedure = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
            r.ReadUInt16();
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < body.Length) {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@');
                byte status = r.ReadByte();
                object value = ReadValue(r);
                // The default flag: the application passed a null, so the procedure's default applies.
                if ((status & 0x02) == 0) {
                    parameters[name] = value;
                }
            }
            try {
                if (procedure == "spQuickWeb_CreatePayment") {
                    CreatePayment(procedure, parameters);
                }
                else if (procedure == "spQuickWeb_SetProcessingError") {
                    SetProcessingError(parameters);
                }
                else {
                    throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'.");
                }
                return Tokens(w => { w.Write((byte)0x79); w.Write(0); Done(w, 0xFE, 0); });
            }
            catch (SqlError e) {
                return Tokens(w => {
                    Token(w, 0xAA, t => {
                        t.Write(e.Number); t.Write((byte)1); t.Write((byte)16);
                        t.Write((ushort)e.Message.Length); t.Write(Encoding.Unicode.GetBytes(e.Message));
                        BVarChar(t, "stand-in"); BVarChar(t, procedure); t.Write(1);
                    });
                    Done(w, 0xFD, 0x02);
                });
            }
        }

        /// <summary>
        /// Only nvarchar, uniqueidentifier, bit, integer and datetime parameters are read; any
        /// other TDS type throws NotSupportedException, where SQL Server accepts every parameter
        /// type.
        /// </summary>
        static object ReadValue(BinaryReader r) {
            byte type = r.ReadByte();
            if (type == 0xE7) {
                ushort maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                if (maxLength != 0xFFFF) {
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue) {
                    return null;
                }
                var text = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) > 0; ) {
                    text.Write(r.ReadBytes(chunk), 0, chunk);
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
            r.ReadByte();
            byte[] value = r.ReadBytes(r.ReadByte());
            if (value.Length == 0) {
                return null;
            }
            switch (type) {
                case 0x24: return new Guid(value);
                case 0x68: return value[0] != 0;
                case 0x26: return value.Length == 8 ? BitConverter.ToInt64(value, 0) : (object)(value.Length == 4 ? BitConverter.ToInt32(value, 0) : value[0]);
                case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(BitConverter.ToUInt32(value, 4) * 10 / 3.0);
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        /// <summary>
        /// Inserts a row. The parameters with NULL defaults may be left out; the others must be sent.
        /// </summary>
        void CreatePayment(string procedure, Dictionary<string, object> parameters) {
            foreach (var name in parameters.Keys.Where(p => !_paymentColumns.Contains(p, StringComparer.OrdinalIgnoreCase))) {
                throw new SqlError(8145, "@" + name + " is not a parameter for procedure " + procedure + ".");
            }
            var row = new Dictionary<string, object>();
            foreach (var column in _paymentColumns) {
                if (!parameters.TryGetValue(column, out var value) && !_nullDefaults.Contains(column)) {
                    throw new SqlError(201, "Procedure or function '" + procedure + "' expects parameter '@" + column + "', which was not supplied.");
                }
                // Values go into the row as the client sent them, with no conversion to a column
                // type and no length check, unlike a SQL Server table and procedure.
                row[column] = value;
            }
            row["Error"] = null;
            lock (Rows) {
                Rows.Add(row);
            }
            Print("inserted", row);
        }

        /// <summary>
        /// Sets the error on the request's row, or adds a row with just the id and the error.
        /// </summary>
        void SetProcessingError(Dictionary<string, object> parameters) {
            var id = new Guid(parameters["RequestPaymentId"].ToString());
            var row = FindRow(id);
            if (row == null) {
                row = _paymentColumns.ToDictionary(c => c, c => (object)null);
                row["RequestPaymentId"] = id;
                lock (Rows) {
                    Rows.Add(row);
                }
            }
            row["Error"] = parameters["Error"];
            Print("error set", row);
        }

        static void Print(string what, Dictionary<string, object> row) {
            Console.WriteLine("sql row " + what + ": " + string.Join(", ", row.Select(c => c.Key + "=" + (c.Value ?? "NULL").ToString().Replace("\n", "\\n"))));
        }

        static byte[] Tokens(Action<BinaryWriter> write) {
            var buffer = new MemoryStream();
            write(new BinaryWriter(buffer));
            return buffer.ToArray();
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write) {
            byte[] body = Tokens(write);
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body);
        }

        static void Done(BinaryWriter w, byte token, ushort status) {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)(token == 0xFE ? 0xE0 : 0));
            w.Write(0UL);
        }

        static void BVarChar(BinaryWriter w, string text) {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        class SqlError : Exception {
            public SqlError(int number, string message) : base(message) {
                Number = number;
            }

            public int Number { get; }
        }
    }
}
