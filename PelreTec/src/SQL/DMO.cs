/*
 * Wraps SQL-DMO COM objects behind a shared, lazily created instance to list SQL Server instances,
 * databases and tables, and to run log maintenance on the selected database. ConnectServer stores
 * the server, user and password and opens a DMO connection. ConnectDatabase reconnects with those
 * stored values and picks the matching database object into db, which the table and log methods
 * then read. DSN turns the stored values into a connection string for Connection, used where plain
 * SQL is run instead of DMO calls. ReorderTablesByDepends orders table names so each one follows
 * the tables it references that are also in the list.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using PelreTec.Framework;

namespace PelreTec.SQL
{
	/// <summary>
	/// SQL Server DMO 方法的包装类
	/// </summary>
	public class DMO
	{
		/// <summary>
		/// Stays null until the dmo property is first read.
		/// </summary>
		private static DMO _dmo = null;
		/// <summary>
		/// DMO的单件模式实现
		/// </summary>
		public static DMO dmo
		{ 
			get {
				if (_dmo==null) _dmo = new DMO();
				return _dmo;
			}
		}

		/// <summary>
		/// 当前的数据服务器地址
		/// </summary>
		private string Server;
		/// <summary>
		/// 当前的数据服务器用户
		/// </summary>
		private string User;
		/// <summary>
		/// 当前的数据服务器口令
		/// </summary>
		private string Password;
		/// <summary>
		/// 当前选中的数据库
		/// </summary>
		private string Database;

		/// <summary>
		/// 自动转换得到的DSN
		/// </summary>
		public string DSN
		{
			get {
				// Integrated security is chosen only when User is exactly the empty string. A null
				// User, as before ConnectServer runs, takes the UID/PWD branch with empty values.
				return Connection.dsnSqlServer(Server, Database, User, Password);
			}
		}

		public DMO()
		{
			app = new SQLDMO.ApplicationClass();
		}
		/// <summary>
		/// DMO应用程序对象
		/// </summary>
		private SQLDMO.Application app;
		/// <summary>
		/// 数据库服务器链接对象
		/// </summary>
		private SQLDMO.SQLServer srv;
		/// <summary>
		/// 数据库对象
		/// </summary>
		private SQLDMO.Database db;

		/// <summary>
		/// 列出网络上可用的SQL Server
		/// </summary>
		/// <returns></returns>
		public ArrayList GetAvailableServers()
		{
			if (app==null) app = new SQLDMO.ApplicationClass();
			SQLDMO.NameList listServers = app.ListAvailableSQLServers();
			ArrayList result = new ArrayList();
			// Null entries in the DMO name list are skipped.
			foreach(string s in listServers)
				if (s != null)
					result.Add(s);
			return result;
		}
		/// <summary>
		/// 列出网络上可用的SQL Server
		/// </summary>
		/// <param name="list">列出SQL Server的下拉列表</param>
		public void GetAvailableServers(ref ComboBox list)
		{
			ArrayList Servers = GetAvailableServers();
			list.Items.Clear(); //一定要清除，否则会反复填充
			for (int i = 0; i<Servers.Count; i++)
				list.Items.Add(Servers[i]);
			// With no server found, the box shows "(local)" as typed text; otherwise the first
			// server is selected.
			if (list.Items.Count == 0)
				list.Text = "(local)";
			else list.SelectedIndex = 0;
		}
		/// <summary>
		/// 连接到指定数据库服务器
		/// </summary>
		/// <param name="sServer">服务器地址</param>
		/// <param name="sUser">数据库用户名</param>
		/// <param name="sPassword">数据库用户口令</param>
		public void ConnectServer(string sServer, string sUser, string sPassword)
		{
			Server = sServer;
			User = sUser;
			Password = sPassword;
			// Any earlier server connection is closed first, so only one srv connection is live at
			// a time.
			if (srv!=null) srv.DisConnect();
			srv = new SQLDMO.SQLServerClass();
			// An empty user name switches DMO to Windows authentication; the empty user and
			// password are still passed to Connect.
			srv.LoginSecure = (sUser=="");
			srv.Connect(sServer, sUser, sPassword);
		}
		/// <summary>
		/// 选中当前数据库名
		/// </summary>
		/// <param name="sDatabase"></param>
		/// <returns></returns>
		public void ConnectDatabase(string sDatabase)
		{
			Database = sDatabase;
			// Reconnects with the stored credentials, so ConnectServer must have run first. Each
			// call opens a fresh server connection.
			ConnectServer(Server, User, Password);
			// db stays null when no database name matches, and the members that read db.Tables
			// need a match.
			db = null;
			foreach(SQLDMO.Database database in srv.Databases)
				if (database.Name == sDatabase)
				{
					db = database;
					break;
				}
		}
		/// <summary>
		/// 获取当前服务器可用的数据库
		/// </summary>
		/// <returns></returns>
		public ArrayList GetDatabases()
		{
			ArrayList result = new ArrayList();

			// Needs srv to be connected by ConnectServer.
			foreach(SQLDMO.Database Database in srv.Databases) 
				if (Database.Name != null)
					result.Add(Database.Name);
			return result;
		}
		/// <summary>
		/// 获取当前服务器可用的数据库
		/// </summary>
		public void GetDatabases(ref ComboBox list)
		{
			list.Items.Clear();
			ArrayList Databases = GetDatabases();
			for (int i = 0; i<Databases.Count; i++)
				list.Items.Add(Databases[i]);
		}
		/// <summary>
		/// 获取当前数据库的表格列表
		/// </summary>
		/// <param name="UserOnly">仅用户表格</param>
		/// <returns></returns>
		public ArrayList GetTables(bool UserOnly) 
		{
			ArrayList result = new ArrayList();
			// The full list comes from DMO and holds every table of db. The user-only list comes
			// from a sysobjects query for type 'U', leaves out dtproperties, and runs over the DSN
			// connection.
			if (!UserOnly) 
			{
				foreach(SQLDMO.Table table in db.Tables) 
					result.Add(table.Name);
			}
			else 
			{
				Connection cnn = new Connection(DSN);
				DataReader dr = cnn.DataReader("SELECT name FROM sysobjects WHERE type='U' AND name<>'dtproperties'");
				while(dr.Read())
					result.Add(dr.FieldString("name"));
				dr.Close();
			}
			return result;
		}

		public void GetTables(bool UserOnly, ref CheckedListBox list) 
		{
			list.Items.Clear();
			ArrayList Tables = GetTables(UserOnly);
			for (int i = 0; i<Tables.Count; i++)
				list.Items.Add(Tables[i]);
		}

		public bool LogGetSize(out string file, out int size) 
		{
			if (db != null)
			{
				// Only the first log file is reported, because the loop returns on its first pass.
				foreach(SQLDMO.LogFile log in db.TransactionLog.LogFiles) 
				{
					file = log.PhysicalName;
					size = log.Size;
					return true;
				}
			}
			file = "";
			size = 0;
			return false;
		}
		public string Version() 
		{
			Connection cnn = new Connection(DSN);
			// Returns the first row's ver, or "Unknown Version" when there is no row or the value
			// is NULL.
			return (string)cnn.RecordValue("SELECT @@Version AS ver", "ver", "Unknown Version");
		}
		public void LogTrunc() 
		{
			Connection cnn = new Connection(DSN);
			// Closing brackets are doubled so the name stays inside its [ ] quoting; for example,
			// a]b becomes [a]]b].
			string name = Database == null ? null : Database.Replace("]", "]]");
			// The three statements are joined with spaces into one batch and sent in a single
			// ExecuteSql call.
			string cmd = "DUMP TRANSACTION [" + name + "] WITH NO_LOG " + 
				"BACKUP LOG [" + name + "] WITH NO_LOG " +
				"DBCC SHRINKDATABASE([" + name + "])";
			cnn.ExecuteSql(cmd);
		}

		public string GetTableName(string sFullName) 
		{
			// For "[dbo].[Orders]", i is 4, so the start is 7 and the length is 14-4-4 = 6, which
			// spans "Orders" and leaves out the closing bracket.
			int i = sFullName.IndexOf("].[");
			return SunHelper.StringCopy(sFullName, i+3, sFullName.Length-i-4);
		}
		private SQLDMO.Table GetTable(string sTable) 
		{
			// Matches by exact name and returns null when no table has that name.
			foreach (SQLDMO.Table t in db.Tables) 
				if (t.Name == sTable) return t;
			return null;
		}
		public string GetIdentityColumn(string sTable) 
		{
			SQLDMO.Table t = GetTable(sTable);
			foreach (SQLDMO.Column c in t.Columns) 
				if (c.Identity) return c.Name;
			// An empty string means no column has the identity property.
			return "";
		}
		public ArrayList GetTableKeyColumns(string sTable) 
		{
			ArrayList result = new ArrayList();
			SQLDMO.Table t = GetTable(sTable);
			if(t != null)
			{
				foreach (object kc in t.PrimaryKey.KeyColumns) 
					if (kc != null)
						result.Add(kc);
			}
			return result;
		}

		public ArrayList ReorderTablesByDepends(ArrayList TableNameList)
		{
			// The list is copied because the helper removes names as it places them, which leaves
			// the caller's list unchanged.
			ArrayList src = new ArrayList(TableNameList.Count);	// 复制一个备份队列
			int i;
			for(i=0;i<TableNameList.Count;i++) src.Add(TableNameList[i]);

			ArrayList target = new ArrayList(TableNameList.Count);	// 目标队列
			while(src.Count>0) ReorderTablesByDependsAddOne(ref src, 0, ref target);
			return target;
		}
		private void ReorderTablesByDependsAddOne(ref ArrayList src, int index, ref ArrayList target)
		{
			if (index<0 || index>=src.Count) return;

			string TableName = src[index].ToString();
			// The name is removed before recursing, so a table is never visited twice.
			// Self-references and reference cycles therefore end instead of recursing forever.
			src.RemoveAt(index);

			SQLDMO.Table t = GetTable(TableName);
			SQLDMO.QueryResults data = t.EnumReferencedTables(false);

			// QueryResults rows are 1-based, and column 1 is read as a full "[owner].[table]" name
			// for GetTableName.
			for(int i=1;i<=data.Rows;i++)
			{
				string requiredTableName = GetTableName(data.GetColumnString(i, 1));
				for(int j=0;j<src.Count;j++)
					if (src[j].ToString()==requiredTableName)
					{
						// 找到了依赖项的项目，递归添加
						ReorderTablesByDependsAddOne(ref src, j, ref target);
						break;
					}
			}
			// A table is added only after the tables it references that were still in src. For
			// example, with [Orders, Customers] where Orders references Customers, the result is
			// [Customers, Orders].
			target.Add(TableName);
		}
	}
}
