/*
 * Stand-in for SQL Server, which can't be had on these machines. It listens on 127.0.0.1, speaks the
 * part of TDS that System.Data.SqlClient uses for plain logins, SQL batches and sp_executesql (no
 * TLS, no logins checked), and hands every statement to a fresh SQLite database built at start from
 * each script, named by the script's file name; the other databases are attached under their names.
 * T-SQL is rewritten only where SQLite needs it: Db..Table, INT IDENTITY(1,1) PRIMARY KEY and (MAX).
 * Start: dotnet run --project stubs/SqlServer -- PORT SCRIPT.sql...
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class SqlServerStandIn : IDisposable
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private const double TicksPerSqlTick = TimeSpan.TicksPerSecond / 300.0;
        private readonly TcpListener Listener;
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "SqlServerStandIn-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> Databases = new List<string>();

        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public static void Main(string[] Args)
        {
            var Server = new SqlServerStandIn(int.Parse(Args[0]), Args.Skip(1).ToArray());
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{Server.Port} serving {string.Join(", ", Server.Databases)}");
            Thread.Sleep(Timeout.Infinite);
        }

        public SqlServerStandIn(int Port, params string[] Scripts)
        {
            Directory.CreateDirectory(Folder);
            foreach (string Script in Scripts)
            {
                string Name = Path.GetFileNameWithoutExtension(Script);
                Databases.Add(Name);
                using (var Db = Open(Name))
                using (var Command = Db.CreateCommand())
                {
                    // Each script is run by SQLite, not SQL Server, so any T-SQL beyond the three
                    // rewritten forms fails at start, where SQL Server would accept it.
                    Command.CommandText = Rewrite(File.ReadAllText(Script), Name);
                    Command.ExecuteNonQuery();
                }
            }
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            Task.Run(Accept);
        }

        public void Dispose()
        {
            Listener.Stop();
            Directory.Delete(Folder, true);
        }

        private SqliteConnection Open(string Name)
        {
            var Db = new SqliteConnection($"Data Source={Path.Combine(Folder, Name + ".db")};Pooling=False");
            Db.Open();
            foreach (string Other in Databases.Where(Other => Other != Name))
            {
                using (var Command = Db.CreateCommand())
                {
                    Command.CommandText = $"ATTACH DATABASE '{Path.Combine(Folder, Other + ".db")}' AS \"{Other}\"";
                    Command.ExecuteNonQuery();
                }
            }
            return Db;
        }

        private static string Rewrite(string Sql, string Database)
        {
            Sql = Regex.Replace(Sql, @"(\w+)\.\.(\w+)", Match => Match.Groups[1].Value.Equals(Database, StringComparison.OrdinalIgnoreCase)
                ? Match.Groups[2].Value : Match.Groups[1].Value + "." + Match.Groups[2].Value);
            Sql = Regex.Replace(Sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY", RegexOptions.IgnoreCase);
            return Regex.Replace(Sql, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient Client;
                try
                {
                    Client = await Listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(Client));
            }
        }

        private void Serve(TcpClient Client)
        {
            SqliteConnection Db = null;
            string Database = null;
            try
            {
                using (Client)
                using (var Stream = Client.GetStream())
                {
                    while (true)
                    {
                        byte[] Data = Receive(Stream, out byte Type);
                        if (Type == 0x12)
                        {
                            // PRELOGIN: VERSION, ENCRYPTION = not supported, INSTOPT and MARS off.
                            Send(Stream, new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 });
                        }
                        else if (Type == 0x10)
                        {
                            string Requested = Encoding.Unicode.GetString(Data, BitConverter.ToUInt16(Data, 68), BitConverter.ToUInt16(Data, 70) * 2);
                            // Any login is accepted: the user and password are never checked, and
                            // an unknown database name falls back to the first script's database.
                            // SQL Server rejects both a wrong password and a database it does not
                            // have.
                            Database = Databases.FirstOrDefault(Name => Name.Equals(Requested, StringComparison.OrdinalIgnoreCase)) ?? Databases[0];
                            Db = Open(Database);
                            Send(Stream, Login());
                        }
                        else if (Type == 0x06)
                        {
                            Send(Stream, Tokens(Writer => Done(Writer, 0x20, 0, 0)));
                        }
                        else
                        {
                            Send(Stream, Execute(Db, Database, Type, Data));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The client closed the connection.
            }
            finally
            {
                Db?.Dispose();
            }
        }

        private static byte[] Receive(Stream Stream, out byte Type)
        {
            var Data = new MemoryStream();
            var Header = new byte[8];
            do
            {
                Stream.ReadExactly(Header);
                var Payload = new byte[(Header[2] << 8 | Header[3]) - 8];
                Stream.ReadExactly(Payload);
                Data.Write(Payload);
            }
            while ((Header[1] & 0x01) == 0);
            Type = Header[0];
            return Data.ToArray();
        }

        private static void Send(Stream Stream, byte[] Data)
        {
            int Offset = 0, Number = 1;
            do
            {
                int Length = Math.Min(4088, Data.Length - Offset);
                bool Last = Offset + Length == Data.Length;
                Stream.Write(new byte[] { 0x04, (byte)(Last ? 1 : 0), (byte)((Length + 8) >> 8), (byte)(Length + 8), 0, 0, (byte)Number++, 0 });
                Stream.Write(Data, Offset, Length);
                Offset += Length;
            }
            while (Offset < Data.Length);
        }

        private static byte[] Tokens(Action<BinaryWriter> Write)
        {
            var Data = new MemoryStream();
            using (var Writer = new BinaryWriter(Data))
                Write(Writer);
            return Data.ToArray();
        }

        private static void Token(BinaryWriter Writer, byte Type, Action<BinaryWriter> Write)
        {
            byte[] Body = Tokens(Write);
            Writer.Write(Type);
            Writer.Write((ushort)Body.Length);
            Writer.Write(Body);
        }

        private static void Done(BinaryWriter Writer, int Status, int Command, long Count)
        {
            Writer.Write((byte)0xFD);
            Writer.Write((ushort)Status);
            Writer.Write((ushort)Command);
            Writer.Write(Count);
        }

        private static void Name(BinaryWriter Writer, string Text)
        {
            Writer.Write((byte)Text.Length);
            Writer.Write(Encoding.Unicode.GetBytes(Text));
        }

        private static byte[] Login()
        {
            return Tokens(Writer =>
            {
                // ENVCHANGE collation, LOGINACK for TDS 7.4, DONE.
                Token(Writer, 0xE3, Body => { Body.Write((byte)7); Body.Write((byte)Collation.Length); Body.Write(Collation); Body.Write((byte)0); });
                Token(Writer, 0xAD, Body => { Body.Write((byte)1); Body.Write(new byte[] { 0x74, 0, 0, 4 }); Name(Body, "SqlServerStandIn"); Body.Write(new byte[] { 15, 0, 7, 0xD0 }); });
                Done(Writer, 0, 0, 0);
            });
        }

        private static byte[] Execute(SqliteConnection Db, string Database, byte Type, byte[] Data)
        {
            try
            {
                using (var Command = Db.CreateCommand())
                {
                    int Start = BitConverter.ToInt32(Data, 0);
                    if (Type == 0x01)
                        Command.CommandText = Encoding.Unicode.GetString(Data, Start, Data.Length - Start);
                    else
                        ReadRpc(Command, new BinaryReader(new MemoryStream(Data, Start, Data.Length - Start)));
                    // Every statement is run by SQLite after the same three rewrites, so T-SQL
                    // functions and syntax that SQLite lacks come back as errors, unlike on SQL
                    // Server.
                    Command.CommandText = Rewrite(Command.CommandText, Database);
                    using (var Reader = Command.ExecuteReader())
                    {
                        return Tokens(Writer =>
                        {
                            do
                            {
                                if (Reader.FieldCount > 0)
                                    WriteResult(Writer, Reader);
                            }
                            while (Reader.NextResult());
                            Done(Writer, Reader.RecordsAffected >= 0 ? 0x10 : 0, 0xC5, Math.Max(Reader.RecordsAffected, 0));
                        });
                    }
                }
            }
            catch (Exception Ex)
            {
                string Message = Ex.Message.Length > 4000 ? Ex.Message.Substring(0, 4000) : Ex.Message;
                return Tokens(Writer =>
                {
                    Token(Writer, 0xAA, Body =>
                    {
                        // Every failure is reported as error 50000, severity 16, carrying SQLite's
                        // message cut to 4000 characters, whereas SQL Server reports its own error
                        // number and severity.
                        Body.Write(50000);
                        Body.Write((byte)1);
                        Body.Write((byte)16);
                        Body.Write((ushort)Message.Length);
                        Body.Write(Encoding.Unicode.GetBytes(Message));
                        Name(Body, "SqlServerStandIn");
                        Name(Body, "");
                        Body.Write(1);
                    });
                    Done(Writer, 0x02, 0, 0);
                });
            }
        }

        private static void ReadRpc(SqliteCommand Command, BinaryReader Reader)
        {
            if (Reader.ReadUInt16() != 0xFFFF || Reader.ReadUInt16() != 10)
                throw new NotSupportedException("Only sp_executesql is served.");
            Reader.ReadUInt16();
            Command.CommandText = (string)ReadParameter(Reader, out _);
            ReadParameter(Reader, out _);
            while (Reader.BaseStream.Position < Reader.BaseStream.Length)
            {
                object Value = ReadParameter(Reader, out string ParameterName);
                Command.Parameters.AddWithValue(ParameterName, Value ?? DBNull.Value);
            }
        }

        private static object ReadParameter(BinaryReader Reader, out string ParameterName)
        {
            ParameterName = Encoding.Unicode.GetString(Reader.ReadBytes(Reader.ReadByte() * 2));
            Reader.ReadByte();
            byte Type = Reader.ReadByte();
            if (Type == 0xE7)
            {
                ushort MaxLength = Reader.ReadUInt16();
                Reader.ReadBytes(Collation.Length);
                if (MaxLength != 0xFFFF)
                {
                    ushort Length = Reader.ReadUInt16();
                    return Length == 0xFFFF ? null : Encoding.Unicode.GetString(Reader.ReadBytes(Length));
                }
                if (Reader.ReadUInt64() == ulong.MaxValue)
                    return null;
                var Text = new MemoryStream();
                for (int Chunk; (Chunk = Reader.ReadInt32()) > 0;)
                    Text.Write(Reader.ReadBytes(Chunk));
                return Encoding.Unicode.GetString(Text.ToArray());
            }
            // Only the integer family, bit, datetime and nvarchar parameters are read. Any other
            // type throws, and the client receives it as a server error.
            if (Type != 0x26 && Type != 0x68 && Type != 0x6F)
                throw new NotSupportedException($"Parameter type 0x{Type:X2} is not served.");
            Reader.ReadByte();
            byte Size = Reader.ReadByte();
            if (Size == 0)
                return null;
            if (Type == 0x68)
                return Reader.ReadByte() != 0;
            if (Type == 0x6F)
                return BaseDate.AddDays(Reader.ReadInt32()).AddTicks((long)Math.Round(Reader.ReadUInt32() * TicksPerSqlTick));
            return Size == 8 ? Reader.ReadInt64() : Size == 4 ? Reader.ReadInt32() : Size == 2 ? Reader.ReadInt16() : (object)Reader.ReadByte();
        }

        private static void WriteResult(BinaryWriter Writer, SqliteDataReader Reader)
        {
            // Each column is sent as INT, BIGINT, BIT, DATETIME or NVARCHAR(MAX), by its declared type.
            var Types = new (byte Type, byte Size)[Reader.FieldCount];
            Writer.Write((byte)0x81);
            Writer.Write((ushort)Reader.FieldCount);
            for (int Column = 0; Column < Reader.FieldCount; Column++)
            {
                switch (Reader.GetDataTypeName(Column).ToUpperInvariant())
                {
                    case "INT": case "INTEGER": Types[Column] = (0x26, 4); break;
                    case "BIGINT": Types[Column] = (0x26, 8); break;
                    case "BIT": Types[Column] = (0x68, 1); break;
                    case "DATETIME": Types[Column] = (0x6F, 8); break;
                    default: Types[Column] = (0xE7, 0); break;
                }
                Writer.Write(0);
                Writer.Write((ushort)1);
                Writer.Write(Types[Column].Type);
                if (Types[Column].Type == 0xE7)
                {
                    Writer.Write((ushort)0xFFFF);
                    Writer.Write(Collation);
                }
                else
                {
                    Writer.Write(Types[Column].Size);
                }
                Name(Writer, Reader.GetName(Column));
            }
            long Rows = 0;
            while (Reader.Read())
            {
                Rows++;
                Writer.Write((byte)0xD1);
                for (int Column = 0; Column < Reader.FieldCount; Column++)
                {
                    var (Type, Size) = Types[Column];
                    if (Reader.IsDBNull(Column))
                    {
                        if (Type == 0xE7)
                            Writer.Write(ulong.MaxValue);
                        else
                            Writer.Write((byte)0);
                        continue;
                    }
                    if (Type != 0xE7)
                        Writer.Write(Size);
                    if (Type == 0x26 && Size == 4)
                        Writer.Write(Reader.GetInt32(Column));
                    else if (Type == 0x26)
                        Writer.Write(Reader.GetInt64(Column));
                    else if (Type == 0x68)
                        Writer.Write(Reader.GetBoolean(Column));
                    else if (Type == 0x6F)
                    {
                        DateTime Value = Reader.GetDateTime(Column);
                        Writer.Write((Value.Date - BaseDate).Days);
                        Writer.Write((uint)Math.Round(Value.TimeOfDay.Ticks / TicksPerSqlTick));
                    }
                    else
                    {
                        byte[] Text = Encoding.Unicode.GetBytes(Convert.ToString(Reader.GetValue(Column), CultureInfo.InvariantCulture));
                        Writer.Write((ulong)Text.Length);
                        if (Text.Length > 0)
                        {
                            Writer.Write(Text.Length);
                            Writer.Write(Text);
                        }
                        Writer.Write(0);
                    }
                }
            }
            Done(Writer, 0x11, 0xC1, Rows);
        }
    }
}
