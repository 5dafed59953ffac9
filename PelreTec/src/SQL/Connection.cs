using System;
using System.Data.SqlClient;
using System.Text;

using PelreTec.Framework;

namespace PelreTec.SQL
{
	/// <summary>
	/// Connection 的摘要说明。
	/// </summary>
	public class Connection
	{
		private string ConnectionString = null;
		/// <summary>
		/// 生成SQL Server的链接字符串
		/// </summary>
		/// <param name="sServer"></param>
		/// <param name="sDatabase"></param>
		/// <param name="sUser"></param>
		/// <param name="sPassword"></param>
		/// <returns></returns>
		public static string dsnSqlServer(string sServer, string sDatabase, string sUser, string sPassword)
		{
			// Only the empty string selects Windows integrated login. Any other user, null
			// included, takes the SQL-login branch with UID and PWD.
			if (sUser == "") return 
				"Persist Security Info=False;Integrated Security=SSPI;Connect Timeout=30" + 
				";database=" + sDatabase + ";server=" + sServer;
			else return 
				"Persist Security Info=False;Integrated Security=NO;Connect Timeout=30" + 
				";database=" + sDatabase + ";server=" + sServer + ";UID=" + sUser + ";PWD=" + sPassword;
		}
		public static string dsnSqlServer(string sServer, string sDatabase)
		{
			return dsnSqlServer(sServer, sDatabase, "", "");
		}
		/// <summary>
		/// 生成Access链接的字符串
		/// </summary>
		/// <param name="sFile">Access文件名（mdb文件）</param>
		/// <param name="sPassword"></param>
		/// <returns></returns>
		public static string dsnAccess(string sFile, string sPassword)
		{
			if (sPassword == "") return "Provider=microsoft.jet.oledb.4.0;Data Source=" + sFile;
			else return 
				"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + sFile +
				";Persist Security Info=False;Jet OLEDB:Database Password=" + sPassword;
		}
		public static string dsnAccess(string sFile)
		{
			return dsnAccess(sFile, "");
		}

		// 构造函数
		public Connection(string connString)
		{
			ConnectionString = connString;
		}
		public Connection(string sServer, string sDatabase, string sUser, string sPassword) :
			this(dsnSqlServer(sServer, sDatabase, sUser, sPassword)) {}
		public Connection(string sServer, string sDatabase) :
			this(dsnSqlServer(sServer, sDatabase)) {}

		// 数据查询、增加、修改，删除等
		/// <summary>
		/// 创建DataReader
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public DataReader DataReader(string sql)
		{
			DataReader dr = new DataReader();
			dr.Data = GetDataReader(sql);
			return dr;
		}
		/// <summary>
		/// 创建DataReader
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public SqlDataReader GetDataReader(string sql)
		{
			SqlConnection cnn = new SqlConnection(ConnectionString);
			SqlCommand cmd = new SqlCommand(sql, cnn);
			cnn.Open();		// 必须先打开数据库链接
			// With CloseConnection the connection stays open until the returned reader is closed,
			// so callers must close it. A failing statement closes it here.
			try
			{
				return cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
			}
			catch
			{
				cnn.Close();
				throw;
			}
		}
		/// <summary>
		/// 创建DataSet
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public DataSet DataSet(string sql)
		{
			DataSet ds = new DataSet();
			ds.Data = GetDataSet(sql);
			return ds;
		}
		/// <summary>
		/// 创建DataSet
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public System.Data.DataSet GetDataSet(string sql)
		{		
			SqlConnection cnn = new SqlConnection(ConnectionString);
			SqlDataAdapter cmd = new SqlDataAdapter(sql, cnn);
			System.Data.DataSet dst = new System.Data.DataSet();
			cnn.Open();
			try
			{
				dst.Clear();
				cmd.Fill(dst);
			}
			finally
			{
				cmd.Dispose();
				cnn.Dispose();
			}
			return dst;
		}
		/// <summary>
		/// Adds or merges the result as table srcTable into the existing ds.Data instead of a new
		/// DataSet.
		/// </summary>
		public void GetDataSet(string sql, string srcTable, ref DataSet ds)
		{		
			SqlConnection cnn = new SqlConnection(ConnectionString);
			SqlDataAdapter cmd = new SqlDataAdapter(sql, cnn);
			cnn.Open();
			try
			{
				cmd.Fill(ds.Data, srcTable);
			}
			finally
			{
				cmd.Dispose();
				cnn.Dispose();
			}
		}
		/// <summary>
		/// 执行SQL语句
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		public int ExecuteSql(string sql)
		{
			int rs;
			SqlConnection cnn = new SqlConnection(ConnectionString);
			SqlCommand cmd = new SqlCommand(sql, cnn);
			cnn.Open();
			try
			{
				rs = cmd.ExecuteNonQuery();
			}
			finally
			{
				cnn.Close();
			}
			return rs;
		}
		/// <summary>
		/// 用给出的SQL语句查询出数据并返回客户指定的列的值
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="valueField"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public object RecordValue(string sql, string valueField, object defaultValue)
		{
			DataReader dr = DataReader(sql);
			object result;		// 只有一行处理，多行可用sql限制
			// Only the first row is read. An unknown column name throws from GetOrdinal, and the
			// reader is closed all the same.
			try
			{
				if(dr.Read() && !dr.FieldIsNull(valueField)) result = dr.FieldValue(valueField);
				else result = defaultValue;
			}
			finally
			{
				dr.Close();
			}
			return result;
		}
		/// <summary>
		/// 分配协议号
		/// </summary>
		/// <param name="num"></param>
		/// <returns></returns>
		public long GetSysId(int num)
		{
			// start_id must come back as a 64-bit integer, because unboxing to long needs that
			// exact type. -1 is returned when the row is missing or the value is NULL.
			long result = (long)RecordValue("get_sysid " + num, "start_id", -1L);
			if (result==-1) 
				throw new SunException("系统已经没有可以分配的ID，请和技术人员联系！", true);
			return result;
		}
		/// <summary>
		/// 列出表中可以自定义值的列（即不包括计算列和只读列），表名应为'user_name.table_name'格式
		/// </summary>
		/// <param name="sTable"></param>
		/// <returns></returns>
		public string GetColumnsWithoutComputed(string sTable)
		{
			StringBuilder sSQL = new StringBuilder(4000);
			DataReader dr = DataReader(
				"SELECT name FROM syscolumns " + 
				"WHERE (id = OBJECT_ID('" + (sTable == null ? "" : FormatString(sTable)) + "')) AND (iscomputed = 0) ORDER BY colid");
			// Builds a comma-separated list in column order, e.g. "id,name,price"; it is empty
			// when the table is not found.
			while (dr.Read())
				sSQL.Append((sSQL.Length>0?",":"") + dr.FieldString("name"));
			dr.Close();
			return sSQL.ToString();
		}
		/// <summary>
		/// 转化SQL语句字符串
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		public static string FormatString(string src)
		{
			// Quotes are doubled first so the quotes added around the CHAR() pieces are not
			// doubled again. "\r\n" is replaced before "\n" so a pair becomes one
			// CHAR(13)+CHAR(10) piece, e.g. "a'b" becomes "a''b".
			return src.Replace("'", "''").
				Replace("\r\n", "' + CHAR(13) + CHAR(10) + '").Replace("\n", "' + CHAR(10) + '");
		}
		/// <summary>
		/// 转化SQL语句中的值
		/// </summary>
		/// <param name="FieldType"></param>
		/// <param name="FieldValue"></param>
		/// <returns></returns>
		public static string FormatData(Type FieldType, object FieldValue)
		{
			// The switch matches on the full type name. Char, String and DateTime are quoted using
			// their ToString text; other types are emitted unquoted.
			switch(FieldType.FullName)
			{
				case "System.Char":
				case "System.String":
				case "System.DateTime":
					return "'" + FormatString(FieldValue.ToString()) + "'";
				case "System.Byte[]":
					byte[] binData = (byte[])FieldValue;
					StringBuilder sBin = new StringBuilder((binData.Length + 1) * 2);
					// Each byte uses two hex digits, e.g. 10 gives "0A" and 255 gives "FF".
					for (int i=0;i<binData.Length;i++) sBin.Append(binData[i].ToString("X2"));
					return "0x" + sBin.ToString();
				default:
					return FieldValue.ToString();
			}
		}
	}
}
