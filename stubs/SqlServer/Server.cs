// SQL Server 的替身（stand-in）：这里无法获得 SQL Server，这个小程序代替它。
// 在本机回环地址上讲 TDS 7.4（PRELOGIN 不加密、LOGIN7、SQLBatch），每个数据库保存为一个 SQLite 文件，
// 并在 UDP 1434 上应答 SQL Browser 的查询。用法：mono SqlServer.exe [--port 1433] [--data DIR]
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
	/// <summary>
	/// The listener is bound to loopback only, so unlike SQL Server it cannot be reached from other
	/// machines.
	/// </summary>
	public class Server
	{
		private Engine engine;
		private TcpListener listener;
		private UdpClient browser;
		public int Port;

		public static void Main(string[] args)
		{
			int port = 1433;
			string data = ".";
			for (int i = 0; i + 1 < args.Length; i += 2)
				if (args[i] == "--port") port = int.Parse(args[i + 1]);
				else if (args[i] == "--data") data = args[i + 1];
			Server srv = new Server(data);
			srv.Start(port);
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + srv.Port + ", data in " + Path.GetFullPath(data));
			Thread.Sleep(Timeout.Infinite);
		}

		public Server(string dataDir)
		{
			engine = new Engine(dataDir);
		}

		/// <summary>
		/// 开始监听；port 为 0 时由系统选一个空闲端口（见 Port）
		/// </summary>
		public void Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread t = new Thread(new ThreadStart(Accept));
			t.IsBackground = true;
			t.Start();
			try
			{
				browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
				t = new Thread(new ThreadStart(Browse));
				t.IsBackground = true;
				t.Start();
			}
			catch (SocketException)
			{
				// 1434 已被占用（另一个实例在应答）
			}
		}

		private void Accept()
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				Thread t = new Thread(new ParameterizedThreadStart(Serve));
				t.IsBackground = true;
				t.Start(client);
			}
		}

		/// <summary>
		/// SQL Browser：对广播查询（0x02）答出本实例的名字和端口
		/// </summary>
		private void Browse()
		{
			while (true)
			{
				IPEndPoint from = null;
				byte[] req = browser.Receive(ref from);
				// Only the broadcast request 0x02 gets an answer. SQL Server Browser also answers
				// unicast and per-instance requests, and this code silently drops those.
				if (req.Length < 1 || req[0] != 0x02) continue;
				// The server name, instance name and version are fixed, whatever instance the
				// request asked for.
				byte[] text = Encoding.ASCII.GetBytes("ServerName;localhost;InstanceName;MSSQLSERVER;IsClustered;No;Version;8.00.194;tcp;" + Port + ";;");
				byte[] resp = new byte[text.Length + 3];
				resp[0] = 0x05;
				resp[1] = (byte)text.Length;
				resp[2] = (byte)(text.Length >> 8);
				text.CopyTo(resp, 3);
				browser.Send(resp, resp.Length, from);
			}
		}

		// TDS ******************************************************************
		private class Connection
		{
			public NetworkStream ns;
			public MemoryStream output = new MemoryStream();
			public int PacketSize = 4096;
			public Session session = new Session();
		}

		private void Serve(object o)
		{
			TcpClient client = (TcpClient)o;
			Connection cn = new Connection();
			cn.ns = client.GetStream();
			try
			{
				byte type;
				byte[] msg;
				while ((msg = Read(cn, out type)) != null)
				{
					// A cancel request (type 0x06) is read only after the previous message has
					// been fully handled, so unlike SQL Server it can never interrupt a running
					// batch. It only gets a DONE reply.
					if (type == 0x12) PreLogin(cn);
					else if (type == 0x10) Login(cn, msg);
					else if (type == 0x01) Batch(cn, msg);
					else if (type == 0x06) Done(cn, 0x0020, 0, 0);
					else Error(cn, 50000, "Unsupported TDS message type " + type);
					Flush(cn);
				}
			}
			catch (IOException) {}
			finally { client.Close(); }
		}

		/// <summary>
		/// 读一个完整的消息（可能由多个包组成），连接关闭时返回 null
		/// </summary>
		private static byte[] Read(Connection cn, out byte type)
		{
			MemoryStream msg = new MemoryStream();
			byte[] head = new byte[8];
			type = 0;
			while (true)
			{
				if (!ReadFull(cn.ns, head, 8)) return null;
				type = head[0];
				byte[] body = new byte[((head[2] << 8) | head[3]) - 8];
				if (!ReadFull(cn.ns, body, body.Length)) return null;
				msg.Write(body, 0, body.Length);
				if ((head[1] & 0x01) != 0) return msg.ToArray();
			}
		}
		private static bool ReadFull(Stream s, byte[] buf, int count)
		{
			int n = 0, r;
			while (n < count)
			{
				if ((r = s.Read(buf, n, count - n)) <= 0) return false;
				n += r;
			}
			return true;
		}

		/// <summary>
		/// 把缓存的令牌按包大小分成若干 0x04 包发出
		/// </summary>
		private static void Flush(Connection cn)
		{
			byte[] data = cn.output.ToArray();
			cn.output.SetLength(0);
			int max = cn.PacketSize - 8, pos = 0;
			byte id = 1;
			do
			{
				int n = Math.Min(max, data.Length - pos);
				byte[] head = { 0x04, (byte)(pos + n >= data.Length ? 0x01 : 0x00), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 };
				cn.ns.Write(head, 0, 8);
				cn.ns.Write(data, pos, n);
				pos += n;
			} while (pos < data.Length);
			cn.ns.Flush();
		}

		private static void PreLogin(Connection cn)
		{
			// 选项：VERSION、ENCRYPTION（NOT_SUP，不用 TLS）、INSTOPT、MARS，然后是数据
			byte[] p = {
				0x00, 0, 21, 0, 6,
				0x01, 0, 27, 0, 1,
				0x02, 0, 28, 0, 1,
				0x04, 0, 29, 0, 1,
				0xFF,
				8, 0, 0, 194, 0, 0,
				0x02,
				0x00,
				0x00 };
			cn.output.Write(p, 0, p.Length);
		}

		/// <summary>
		/// Unlike SQL Server, the user name and password are never read, so any login succeeds.
		/// Login fails only when the requested database does not exist, with error 4060.
		/// </summary>
		private void Login(Connection cn, byte[] msg)
		{
			cn.PacketSize = BitConverter.ToInt32(msg, 8);
			if (cn.PacketSize < 512 || cn.PacketSize > 32767) cn.PacketSize = 4096;
			string db = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
			if (db == "") db = "master";
			if (!engine.Exists(db))
			{
				Error(cn, 4060, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
				Done(cn, 0x0002, 0, 0);
				return;
			}
			cn.session.Database = db;

			EnvChange(cn, 1, db, "master");
			// 排序规则 SQL_Latin1_General_CP1_CI_AS
			byte[] collation = { 0x07, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 };
			Token(cn, 0xE3, collation);

			MemoryStream ack = new MemoryStream();
			ack.WriteByte(0x01);
			ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
			BVarChar(ack, "Microsoft SQL Server");
			ack.Write(new byte[] { 8, 0, 0, 194 }, 0, 4);
			Token(cn, 0xAD, ack.ToArray());

			EnvChange(cn, 4, cn.PacketSize.ToString(), "4096");
			Done(cn, 0, 0, 0);
		}

		private void Batch(Connection cn, byte[] msg)
		{
			// 跳过 ALL_HEADERS，其后是 UTF-16 的 SQL 文本
			int skip = BitConverter.ToInt32(msg, 0);
			if (skip < 4 || skip > msg.Length) skip = 0;
			string sql = Encoding.Unicode.GetString(msg, skip, msg.Length - skip);

			ArrayList results = new ArrayList();
			SqlError error = null;
			// All connections share one lock on the engine, so batches from different clients run
			// strictly one after another rather than concurrently as in SQL Server.
			lock (engine)
			{
				try
				{
					engine.Execute(cn.session, sql, results);
				}
				catch (SqlError e) { error = e; }
				catch (Exception e) { error = new SqlError(50000, e.Message); }
			}
			for (int i = 0; i < results.Count; i++)
			{
				Result r = (Result)results[i];
				bool more = error != null || i < results.Count - 1;
				if (r.Columns != null) Rows(cn, r);
				if (r.Columns != null) Done(cn, (more ? 0x01 : 0) | 0x10, 0xC1, r.Rows.Count);
				else Done(cn, (more ? 0x01 : 0) | (r.Count >= 0 ? 0x10 : 0), 0, r.Count < 0 ? 0 : r.Count);
			}
			if (error != null)
			{
				Error(cn, error.Number, error.Message);
				Done(cn, 0x0002, 0, 0);
			}
			else if (results.Count == 0) Done(cn, 0, 0, 0);
		}

		// 令牌 *****************************************************************
		private static void Token(Connection cn, byte token, byte[] data)
		{
			cn.output.WriteByte(token);
			cn.output.WriteByte((byte)data.Length);
			cn.output.WriteByte((byte)(data.Length >> 8));
			cn.output.Write(data, 0, data.Length);
		}
		private static void BVarChar(Stream s, string text)
		{
			byte[] b = Encoding.Unicode.GetBytes(text);
			s.WriteByte((byte)text.Length);
			s.Write(b, 0, b.Length);
		}
		private static void Write(Stream s, byte[] b)
		{
			s.Write(b, 0, b.Length);
		}
		private static void EnvChange(Connection cn, byte type, string newValue, string oldValue)
		{
			MemoryStream m = new MemoryStream();
			m.WriteByte(type);
			BVarChar(m, newValue);
			BVarChar(m, oldValue);
			Token(cn, 0xE3, m.ToArray());
		}
		private static void Done(Connection cn, int status, int cmd, long count)
		{
			cn.output.WriteByte(0xFD);
			Write(cn.output, BitConverter.GetBytes((ushort)status));
			Write(cn.output, BitConverter.GetBytes((ushort)cmd));
			Write(cn.output, BitConverter.GetBytes(count));
		}
		private static void Error(Connection cn, int number, string message)
		{
			MemoryStream m = new MemoryStream();
			Write(m, BitConverter.GetBytes(number));
			m.WriteByte(1);		// state
			m.WriteByte(16);	// class
			Write(m, BitConverter.GetBytes((ushort)message.Length));
			Write(m, Encoding.Unicode.GetBytes(message));
			BVarChar(m, "localhost");
			BVarChar(m, "");
			Write(m, BitConverter.GetBytes(1));
			Token(cn, 0xAA, m.ToArray());
		}

		/// <summary>
		/// COLMETADATA 和每一行的 ROW
		/// </summary>
		private static void Rows(Connection cn, Result r)
		{
			Stream s = cn.output;
			s.WriteByte(0x81);
			Write(s, BitConverter.GetBytes((ushort)r.Columns.Length));
			for (int i = 0; i < r.Columns.Length; i++)
			{
				Write(s, new byte[] { 0, 0, 0, 0, 0x01, 0x00 });		// UserType, Flags（可为空）
				switch (r.Types[i])
				{
					case 'I': Write(s, new byte[] { 0x26, 4 }); break;
					case 'L': Write(s, new byte[] { 0x26, 8 }); break;
					case 'S': Write(s, new byte[] { 0x26, 2 }); break;
					case 'T': Write(s, new byte[] { 0x26, 1 }); break;
					case 'B': Write(s, new byte[] { 0x68, 1 }); break;
					case 'F': Write(s, new byte[] { 0x6D, 8 }); break;
					case 'D': Write(s, new byte[] { 0x6F, 8 }); break;
					case 'X': Write(s, new byte[] { 0xA5, 0xFF, 0xFF }); break;
					default: Write(s, new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
				}
				BVarChar(s, r.Columns[i]);
			}
			foreach (object[] row in r.Rows)
			{
				s.WriteByte(0xD1);
				for (int i = 0; i < row.Length; i++) Value(s, r.Types[i], row[i]);
			}
		}

		private static void Value(Stream s, char type, object v)
		{
			if (type == 'N' || type == 'X')
			{
				// PLP：总长度、一个数据块、长度为0的结束块
				if (v == null) { Write(s, BitConverter.GetBytes(ulong.MaxValue)); return; }
				byte[] b = type == 'N' ? Encoding.Unicode.GetBytes(Convert.ToString(v)) : (byte[])v;
				Write(s, BitConverter.GetBytes((ulong)b.Length));
				if (b.Length > 0) { Write(s, BitConverter.GetBytes(b.Length)); Write(s, b); }
				Write(s, BitConverter.GetBytes(0));
				return;
			}
			if (v == null) { s.WriteByte(0); return; }
			switch (type)
			{
				case 'I': s.WriteByte(4); Write(s, BitConverter.GetBytes(Convert.ToInt32(v))); break;
				case 'L': s.WriteByte(8); Write(s, BitConverter.GetBytes(Convert.ToInt64(v))); break;
				case 'S': s.WriteByte(2); Write(s, BitConverter.GetBytes(Convert.ToInt16(v))); break;
				case 'T': s.WriteByte(1); s.WriteByte(Convert.ToByte(v)); break;
				case 'B': s.WriteByte(1); s.WriteByte((byte)(Convert.ToInt64(v) != 0 ? 1 : 0)); break;
				case 'F': s.WriteByte(8); Write(s, BitConverter.GetBytes(Convert.ToDouble(v))); break;
				case 'D':
					// 自1900-01-01起的天数，和当天的 1/300 秒数
					DateTime d = (DateTime)v;
					s.WriteByte(8);
					Write(s, BitConverter.GetBytes((d.Date - new DateTime(1900, 1, 1)).Days));
					Write(s, BitConverter.GetBytes((uint)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)));
					break;
			}
		}
		// **********************************************************************
	}
}
