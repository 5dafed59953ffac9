// SQL-DMO 的替身（stand-in）：SQL-DMO 是 Windows 上的 COM 组件，这里无法获得。
// 只含 PelreTec/src/SQL/DMO.cs 调用的成员；像真的一样经 SqlClient 读 SQL Server 的系统表，
// 所发的 SQL 不带任何值：读出整个系统表，在 C# 中挑选需要的行。
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SQLDMO
{
	public class NameList : ArrayList {}

	public class Application
	{
		/// <summary>
		/// 向本机的 SQL Browser（UDP 1434）发出查询，列出在短时间内应答的服务器
		/// </summary>
		public NameList ListAvailableSQLServers()
		{
			NameList result = new NameList();
			UdpClient udp = new UdpClient();
			try
			{
				udp.Client.ReceiveTimeout = 1000;
				// Only localhost is asked in this stub; SQL-DMO's ListAvailableSQLServers lists
				// servers found on the network.
				udp.Send(new byte[] { 0x02 }, 1, "localhost", 1434);
				IPEndPoint from = null;
				while (true)
				{
					byte[] data = udp.Receive(ref from);
					if (data.Length < 3 || data[0] != 0x05) continue;
					foreach (string inst in Encoding.ASCII.GetString(data, 3, data.Length - 3).Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] f = inst.Split(';');
						string name = "", instance = "", port = "1433";
						for (int i = 0; i + 1 < f.Length; i += 2)
						{
							if (f[i] == "ServerName") name = f[i + 1];
							else if (f[i] == "InstanceName") instance = f[i + 1];
							else if (f[i] == "tcp") port = f[i + 1];
						}
						if (instance != "MSSQLSERVER") name += "\\" + instance;
						if (port != "1433") name += "," + port;
						if (!result.Contains(name)) result.Add(name);
					}
				}
			}
			catch (SocketException) {}
			finally { udp.Close(); }
			return result;
		}
	}
	public class ApplicationClass : Application {}

	public class SQLServer
	{
		public bool LoginSecure;
		private string Server, Login, Password;

		internal string DSN(string sDatabase)
		{
			return "server=" + Server + ";database=" + sDatabase + (LoginSecure ? ";Integrated Security=SSPI" :
				";Integrated Security=NO;UID=" + Login + ";PWD=" + Password);
		}
		internal DataRowCollection Query(string sDatabase, string sql)
		{
			DataTable t = new DataTable();
			using (SqlDataAdapter da = new SqlDataAdapter(sql, DSN(sDatabase))) da.Fill(t);
			return t.Rows;
		}

		public void Connect(string sServer, string sLogin, string sPassword)
		{
			Server = sServer;
			Login = sLogin;
			Password = sPassword;
			// In this stub the login is only checked by opening and closing a connection, while
			// SQL-DMO's Connect keeps the connection open until DisConnect, which is empty here.
			using (SqlConnection cnn = new SqlConnection(DSN("master"))) cnn.Open();
		}
		public void DisConnect() {}

		public ArrayList Databases
		{
			get {
				ArrayList result = new ArrayList();
				foreach (DataRow r in Query("master", "SELECT name FROM sysdatabases ORDER BY name"))
					result.Add(new Database(this, (string)r["name"]));
				return result;
			}
		}
	}
	public class SQLServerClass : SQLServer {}

	public class Database
	{
		internal SQLServer srv;
		public string Name;

		internal Database(SQLServer s, string name) { srv = s; Name = name; }
		internal DataRowCollection Query(string sql) { return srv.Query(Name, sql); }

		/// <summary>
		/// 用户表（U）和系统表（S）
		/// </summary>
		public ArrayList Tables
		{
			get {
				ArrayList result = new ArrayList();
				foreach (DataRow r in Query("SELECT id, name, type FROM sysobjects ORDER BY name"))
					if ((string)r["type"] == "U" || (string)r["type"] == "S")
						result.Add(new Table(this, Convert.ToInt32(r["id"]), (string)r["name"]));
				return result;
			}
		}
		public TransactionLog TransactionLog
		{
			get { return new TransactionLog(this); }
		}
	}

	public class TransactionLog
	{
		private Database db;
		internal TransactionLog(Database d) { db = d; }

		/// <summary>
		/// sysfiles 中的日志文件（status 含 0x40），大小由 8KB 页数换算为 MB（进位）
		/// </summary>
		public ArrayList LogFiles
		{
			get {
				ArrayList result = new ArrayList();
				foreach (DataRow r in db.Query("SELECT name, filename, size, status FROM sysfiles"))
					if ((Convert.ToInt32(r["status"]) & 0x40) != 0)
						result.Add(new LogFile((string)r["filename"], (Convert.ToInt32(r["size"]) * 8 + 1023) / 1024));
				return result;
			}
		}
	}

	public class LogFile
	{
		public string PhysicalName;
		public int Size;
		internal LogFile(string file, int size) { PhysicalName = file; Size = size; }
	}

	public class Table
	{
		private Database db;
		private int id;
		public string Name;

		internal Table(Database d, int nId, string name) { db = d; id = nId; Name = name; }

		public ArrayList Columns
		{
			get {
				ArrayList result = new ArrayList();
				foreach (DataRow r in db.Query("SELECT id, name, colid, status FROM syscolumns ORDER BY colid"))
					if (Convert.ToInt32(r["id"]) == id)
						result.Add(new Column((string)r["name"], Convert.ToInt32(r["colid"]), (Convert.ToInt32(r["status"]) & 0x80) != 0));
				return result;
			}
		}

		/// <summary>
		/// 主键（sysindexes 中 status 含 0x800 的索引）；没有主键时 KeyColumns 为空
		/// </summary>
		public Key PrimaryKey
		{
			get {
				Key key = new Key();
				foreach (DataRow ix in db.Query("SELECT id, indid, status FROM sysindexes"))
				{
					if (Convert.ToInt32(ix["id"]) != id || (Convert.ToInt32(ix["status"]) & 0x800) == 0) continue;
					ArrayList cols = Columns;
					foreach (DataRow k in db.Query("SELECT id, indid, colid, keyno FROM sysindexkeys ORDER BY keyno"))
						if (Convert.ToInt32(k["id"]) == id && Convert.ToInt32(k["indid"]) == Convert.ToInt32(ix["indid"]))
							foreach (Column c in cols)
								if (c.colid == Convert.ToInt32(k["colid"])) key.KeyColumns.Add(c.Name);
				}
				return key;
			}
		}

		/// <summary>
		/// 本表的外键所引用的表，每行第1列为 [dbo].[name]
		/// </summary>
		public QueryResults EnumReferencedTables(bool bIncludeAllDependentTables)
		{
			ArrayList ids = new ArrayList();
			foreach (DataRow r in db.Query("SELECT fkeyid, rkeyid FROM sysforeignkeys"))
				if (Convert.ToInt32(r["fkeyid"]) == id && !ids.Contains(Convert.ToInt32(r["rkeyid"])))
					ids.Add(Convert.ToInt32(r["rkeyid"]));
			QueryResults result = new QueryResults();
			foreach (DataRow r in db.Query("SELECT id, name FROM sysobjects"))
				if (ids.Contains(Convert.ToInt32(r["id"])))
					result.rows.Add("[dbo].[" + r["name"] + "]");
			return result;
		}
	}

	public class Column
	{
		public string Name;
		public bool Identity;
		internal int colid;
		internal Column(string name, int nColid, bool bIdentity) { Name = name; colid = nColid; Identity = bIdentity; }
	}

	public class Key
	{
		public ArrayList KeyColumns = new ArrayList();
	}

	public class QueryResults
	{
		internal ArrayList rows = new ArrayList();
		public int Rows
		{
			get { return rows.Count; }
		}
		/// <summary>
		/// 行列均从1开始；这里每行只有一列
		/// </summary>
		public string GetColumnString(int row, int col)
		{
			// In this stub col is ignored and each row holds one string; SQL-DMO returns the value
			// at the given row and column.
			return (string)rows[row - 1];
		}
	}
}
