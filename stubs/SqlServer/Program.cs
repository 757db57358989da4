// A stand-in for SQL Server: it speaks SQL Server's wire protocol (TDS 7.4) to System.Data.SqlClient
// on 127.0.0.1 and runs the SQL on SQLite (Microsoft.Data.Sqlite), so the SQL is SQLite's dialect.
// Usage: SqlServer PORT FILE. Each client connection gets its own SQLite connection to FILE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	public static class Server
	{
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		public static void Main(string[] args)
		{
			Start(int.Parse(args[0]), args[1]).Join();
		}

		public static Thread Start(int port, string strFile)
		{
			TcpListener tempListener = new TcpListener(IPAddress.Loopback, port);
			tempListener.Start();
			Thread tempThread = new Thread(() =>
			{
				while (true)
				{
					TcpClient tempClient = tempListener.AcceptTcpClient();
					new Thread(() => Serve(tempClient, strFile)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true };
			tempThread.Start();
			return tempThread;
		}

		static void Serve(TcpClient client, string strFile)
		{
			using NetworkStream stream = client.GetStream();
			using SqliteConnection db = new SqliteConnection("Data Source=" + strFile);
			db.Open();
			new SqliteCommand("CREATE TABLE IF NOT EXISTS _procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)", db).ExecuteNonQuery();
			SqliteTransaction tx = null;
			byte[] data;
			while ((data = ReadMessage(stream, out byte type)) != null)
			{
				MemoryStream ms = new MemoryStream();
				BinaryWriter w = new BinaryWriter(ms);
				BinaryReader r = new BinaryReader(new MemoryStream(data));
				if (type == 0x12)
				{
					w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
						16, 0, 0, 0, 0, 0, 2, 0, 0 });
				}
				else if (type == 0x10)
				{
					byte[] name = Encoding.Unicode.GetBytes("SqlServer");
					w.Write((byte)0xAD);
					w.Write((ushort)(10 + name.Length));
					w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
					w.Write(name);
					w.Write(new byte[] { 16, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
					w.Write(Collation);
					w.Write((byte)0);
					Done(w, 0xFD, 0, 0);
				}
				else
				{
					r.ReadBytes(r.ReadInt32() - 4);
					if (type == 0x0E)
					{
						tx = Transaction(w, db, tx, r.ReadUInt16());
					}
					else
					{
						Batch(w, db, type, r);
					}
				}
				SendMessage(stream, ms.ToArray());
			}
		}

		// Begins (5), commits (7) or rolls back (8) the client's transaction; SQLite commands made by
		// CreateCommand run inside it until it ends. The client has one at a time, so its id is 1.
		static SqliteTransaction Transaction(BinaryWriter w, SqliteConnection db, SqliteTransaction tx, int request)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)11);
			if (request == 5)
			{
				tx = db.BeginTransaction();
				w.Write(new byte[] { 8, 8 });
				w.Write(1L);
				w.Write((byte)0);
			}
			else
			{
				if (request == 7)
				{
					tx.Commit();
				}
				else
				{
					tx.Rollback();
				}
				w.Write(new byte[] { (byte)(request + 2), 0, 8 });
				w.Write(1L);
				tx = null;
			}
			Done(w, 0xFD, 0, 0);
			return tx;
		}

		// Runs a SQL batch (type 0x01) or a stored procedure call (RPC, type 0x03).
		static void Batch(BinaryWriter w, SqliteConnection db, byte type, BinaryReader r)
		{
			byte doneToken = type == 0x03 ? (byte)0xFE : (byte)0xFD;
			try
			{
				SqliteCommand cmd = db.CreateCommand();
				if (type == 0x03)
				{
					Procedure(w, cmd, r);
				}
				else
				{
					cmd.CommandText = Encoding.Unicode.GetString(r.ReadBytes((int)r.BaseStream.Length));
					// Unlike SQL Server, which checks the parameter list and body and fails when
					// the procedure already exists, this only stores the text after AS under the
					// name and replaces any earlier body; the parameter declarations are dropped.
					Match m = Regex.Match(cmd.CommandText, @"^\s*CREATE\s+PROCEDURE\s+([\w.]+).*?\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
					if (m.Success)
					{
						cmd.CommandText = "INSERT OR REPLACE INTO _procedures VALUES (@name, @body)";
						cmd.Parameters.AddWithValue("@name", m.Groups[1].Value);
						cmd.Parameters.AddWithValue("@body", m.Groups[2].Value);
					}
					Execute(w, cmd, doneToken);
				}
				Done(w, doneToken, 0, 0);
			}
			catch (Exception e)
			{
				// Errors carry SQLite's result code, or 50000 for any other exception, rather than
				// SQL Server's error numbers; a missing table gives 1 here, where SQL Server gives
				// 208.
				Error(w, e is SqliteException ? ((SqliteException)e).SqliteErrorCode : 50000, e.Message);
				Done(w, doneToken, 0x02, 0);
			}
		}

		// Reads the RPC's name and parameters, runs the stored body's statements with them and
		// sends each output parameter back as RETURNVALUE.
		static void Procedure(BinaryWriter w, SqliteCommand cmd, BinaryReader r)
		{
			string strName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
			r.ReadUInt16();
			List<int> types = new List<int>();
			List<bool> outputs = new List<bool>();
			while (r.BaseStream.Position < r.BaseStream.Length)
			{
				string strParameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
				outputs.Add((r.ReadByte() & 0x01) != 0);
				byte type = r.ReadByte();
				object v;
				if (type == 0x26)
				{
					types.Add(0x2600 | r.ReadByte());
					int length = r.ReadByte();
					v = length == 0 ? DBNull.Value : (object)(length == 8 ? r.ReadInt64() : length == 4 ? r.ReadInt32() : length == 2 ? r.ReadInt16() : r.ReadByte());
				}
				else if (type == 0xE7)
				{
					types.Add(0xE7);
					r.ReadBytes(7);
					int length = r.ReadUInt16();
					v = length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
				}
				else
				{
					// Only integer and nvarchar parameters are read, whereas SQL Server accepts
					// the other RPC parameter types too.
					throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
				}
				cmd.Parameters.AddWithValue(strParameter, v);
			}
			SqliteCommand tempFind = cmd.Connection.CreateCommand();
			tempFind.CommandText = "SELECT body FROM _procedures WHERE name = @name";
			tempFind.Parameters.AddWithValue("@name", strName);
			string strBody = (string)tempFind.ExecuteScalar();
			if (strBody == null)
			{
				throw new SqliteException("Could not find stored procedure '" + strName + "'.", 2812);
			}
			// The body is not parsed as T-SQL: it is split at every semicolon, even one inside a
			// string literal, and a SET @p = expression statement becomes SELECT expression, whose
			// value goes into the parameter.
			foreach (string strStatement in strBody.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				Match m = Regex.Match(strStatement, @"^SET\s+(@\w+)\s*=(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				cmd.CommandText = m.Success ? "SELECT " + m.Groups[2].Value : strStatement;
				if (m.Success)
				{
					cmd.Parameters[m.Groups[1].Value].Value = cmd.ExecuteScalar() ?? DBNull.Value;
				}
				else
				{
					Execute(w, cmd, 0xFF);
				}
			}
			for (int i = 0; i < types.Count; i++)
			{
				if (outputs[i])
				{
					w.Write((byte)0xAC);
					w.Write((ushort)i);
					BVarchar(w, cmd.Parameters[i].ParameterName);
					w.Write((byte)1);
					w.Write(0);
					w.Write((ushort)1);
					TypeInfo(w, types[i]);
					Value(w, types[i], cmd.Parameters[i].Value);
				}
			}
		}

		// Sends every result set of the command, each ended by a DONE token of the given kind; a
		// command with none gets one such token with its row count.
		static void Execute(BinaryWriter w, SqliteCommand cmd, byte doneToken)
		{
			using SqliteDataReader reader = cmd.ExecuteReader();
			bool hasResult = false;
			do
			{
				if (reader.FieldCount == 0)
				{
					continue;
				}
				hasResult = true;
				List<object[]> rows = new List<object[]>();
				while (reader.Read())
				{
					object[] values = new object[reader.FieldCount];
					reader.GetValues(values);
					rows.Add(values);
				}
				w.Write((byte)0x81);
				w.Write((ushort)reader.FieldCount);
				int[] types = new int[reader.FieldCount];
				for (int i = 0; i < types.Length; i++)
				{
					types[i] = ColumnType(rows, i);
					w.Write(0);
					w.Write((ushort)1);
					TypeInfo(w, types[i]);
					BVarchar(w, reader.GetName(i));
				}
				foreach (object[] values in rows)
				{
					w.Write((byte)0xD1);
					for (int i = 0; i < types.Length; i++)
					{
						Value(w, types[i], values[i]);
					}
				}
				Done(w, doneToken, 0x11, rows.Count);
			}
			while (reader.NextResult());
			if (!hasResult)
			{
				Done(w, doneToken, reader.RecordsAffected < 0 ? 0x01 : 0x11, Math.Max(reader.RecordsAffected, 0));
			}
		}

		// A type is the TYPE_INFO's type byte and length: 0x2604 int, 0x2608 bigint, 0x6D08 float,
		// 0xE7 nvarchar.
		static int ColumnType(List<object[]> rows, int column)
		{
			// Column types come from the returned values rather than from declared types, so a
			// column with no rows or only NULLs is reported as int, whereas SQL Server reports the
			// column's declared type.
			bool isInteger = true, isNumber = true, fitsInt = true;
			foreach (object[] values in rows)
			{
				object v = values[column];
				isInteger &= v is DBNull || v is long;
				isNumber &= v is DBNull || v is long || v is double;
				fitsInt &= !(v is long) || (long)v == (int)(long)v;
			}
			return isInteger ? (fitsInt ? 0x2604 : 0x2608) : isNumber ? 0x6D08 : 0xE7;
		}

		static void TypeInfo(BinaryWriter w, int type)
		{
			if (type == 0xE7)
			{
				w.Write((byte)0xE7);
				w.Write((ushort)8000);
				w.Write(Collation);
			}
			else
			{
				w.Write((byte)(type >> 8));
				w.Write((byte)type);
			}
		}

		static void Value(BinaryWriter w, int type, object v)
		{
			if (v is DBNull)
			{
				w.Write(type == 0xE7 ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
			}
			else if (type == 0xE7)
			{
				byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
				w.Write((ushort)bytes.Length);
				w.Write(bytes);
			}
			else
			{
				w.Write((byte)(type & 0xFF));
				if (type == 0x6D08)
				{
					w.Write(Convert.ToDouble(v));
				}
				else
				{
					w.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, type & 0xFF);
				}
			}
		}

		static void Done(BinaryWriter w, byte token, int status, long count)
		{
			w.Write(token);
			w.Write((ushort)status);
			w.Write((ushort)0);
			w.Write(count);
		}

		static void Error(BinaryWriter w, int number, string strMessage)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter tempWriter = new BinaryWriter(ms);
			tempWriter.Write(number);
			tempWriter.Write(new byte[] { 1, 16 });
			tempWriter.Write((ushort)strMessage.Length);
			tempWriter.Write(Encoding.Unicode.GetBytes(strMessage));
			BVarchar(tempWriter, "SqlServer");
			BVarchar(tempWriter, "");
			tempWriter.Write(0);
			w.Write((byte)0xAA);
			w.Write((ushort)ms.Length);
			w.Write(ms.ToArray());
		}

		static void BVarchar(BinaryWriter w, string strText)
		{
			w.Write((byte)strText.Length);
			w.Write(Encoding.Unicode.GetBytes(strText));
		}

		static byte[] ReadMessage(Stream stream, out byte type)
		{
			MemoryStream ms = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (stream.ReadAtLeast(header, 8, false) < 8)
				{
					return null;
				}
				type = header[0];
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(body);
				ms.Write(body);
			}
			while ((header[1] & 0x01) == 0);
			return ms.ToArray();
		}

		static void SendMessage(Stream stream, byte[] data)
		{
			for (int offset = 0; offset == 0 || offset < data.Length; offset += 4088)
			{
				int length = Math.Min(4088, data.Length - offset);
				stream.Write(new byte[] { 0x04, (byte)(offset + length >= data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
				stream.Write(data, offset, length);
			}
		}
	}
}
