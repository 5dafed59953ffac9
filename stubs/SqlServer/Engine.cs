// SQL Server 的替身（stand-in）之二：执行 T-SQL 批。
// 每个数据库是 DIR/NAME.db 一个 SQLite 文件（Mono.Data.Sqlite）；项目发来的 T-SQL 在这里改写成
// SQLite 能执行的形式，系统表（sysobjects 等）在读取它们的批执行前由 SQLite 的结构临时生成。
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
	/// <summary>
	/// 一条语句的结果：结果集（Columns 非空）或受影响的行数（Count，-1 表示不计数）
	/// </summary>
	public class Result
	{
		public string[] Columns;
		public char[] Types;			// I int, L bigint, S smallint, T tinyint, B bit, F float, D datetime, N nvarchar(max), X varbinary(max)
		public ArrayList Rows = new ArrayList();
		public int Count = -1;
	}

	/// <summary>
	/// 语句出错：号码和消息原样经 ERROR 令牌交给客户端
	/// </summary>
	public class SqlError : Exception
	{
		public int Number;
		public SqlError(int nNumber, string sMessage) : base(sMessage) { Number = nNumber; }
	}

	/// <summary>
	/// 一个 TDS 连接的状态
	/// </summary>
	public class Session
	{
		public string Database = "master";
		public string IdentityInsert;		// IDENTITY_INSERT 为 ON 的表（小写），没有时为 null
	}

	public class Engine
	{
		private string DataDir;
		private Hashtable Connections = new Hashtable();
		private static string[] Catalogs = { "sysobjects", "syscolumns", "sysindexes", "sysindexkeys",
			"sysforeignkeys", "sysdepends", "sysdatabases", "sysfiles" };

		public Engine(string dataDir)
		{
			DataDir = Path.GetFullPath(dataDir);
			Directory.CreateDirectory(DataDir);
			Open("master");
		}

		public string FileOf(string db)
		{
			return Path.Combine(DataDir, db + ".db");
		}
		public bool Exists(string db)
		{
			return File.Exists(FileOf(db));
		}

		/// <summary>
		/// 打开（必要时新建）数据库文件，每个数据库只用一个 SQLite 连接
		/// </summary>
		private SqliteConnection Open(string db)
		{
			SqliteConnection c = (SqliteConnection)Connections[db.ToLower()];
			if (c != null) return c;
			c = new SqliteConnection("Data Source=" + FileOf(db));
			c.Open();
			Run(c, "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; " +
				"CREATE TABLE IF NOT EXISTS sysprocedures (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT, type TEXT)");
			Connections[db.ToLower()] = c;
			return c;
		}
		private static void Run(SqliteConnection c, string sql)
		{
			using (SqliteCommand cmd = new SqliteCommand(sql, c)) cmd.ExecuteNonQuery();
		}

		// 词法 *****************************************************************
		private static Regex Lexer = new Regex(
			@"\s+|--[^\n]*|/\*.*?\*/|[Nn]?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|""[^""]*""|0[xX][0-9A-Fa-f]*|" +
			@"@@\w+|[\w@#$]+|<>|<=|>=|!=|\|\||.", RegexOptions.Singleline);

		/// <summary>
		/// 词的列表；所有者前缀 dbo. 或 [dbo]. 在这里去掉
		/// </summary>
		private static ArrayList Tokens(string sql)
		{
			ArrayList list = new ArrayList();
			foreach (Match m in Lexer.Matches(sql)) list.Add(m.Value);
			for (int i = list.Count - 2; i >= 0; i--)
				if ((string)list[i + 1] == "." && (Is(list[i], "dbo") || Is(list[i], "[dbo]")) && (i == 0 || (string)list[i - 1] != "."))
					list.RemoveRange(i, 2);
			return list;
		}
		private static bool Blank(string t)
		{
			return char.IsWhiteSpace(t[0]) || t.StartsWith("--") || t.StartsWith("/*");
		}
		private static bool IsString(string t)
		{
			return t.StartsWith("'") || (t.Length > 1 && (t[0] == 'N' || t[0] == 'n') && t[1] == '\'');
		}
		/// <summary>
		/// 有意义的词（去掉空白和注释）
		/// </summary>
		private static ArrayList Words(ArrayList tokens)
		{
			ArrayList list = new ArrayList();
			foreach (string t in tokens) if (!Blank(t)) list.Add(t);
			return list;
		}
		/// <summary>
		/// 去掉 [ ] 和 dbo. 前缀后的名字
		/// </summary>
		public static string Name(string s)
		{
			string[] parts = s.Split('.');
			s = parts[parts.Length - 1].Trim();
			if (s.StartsWith("[") && s.EndsWith("]")) s = s.Substring(1, s.Length - 2).Replace("]]", "]");
			return s;
		}
		private static string Quote(string s)
		{
			return "'" + s.Replace("'", "''") + "'";
		}
		// **********************************************************************


		/// <summary>
		/// 执行一个批；出错时抛出 SqlError，此前各语句的结果在 results 中
		/// </summary>
		public void Execute(Session s, string sql, ArrayList results)
		{
			SqliteConnection c = Open(s.Database);
			ArrayList tokens = Tokens(sql);
			ArrayList words = Words(tokens);
			if (words.Count == 0) return;

			// CREATE PROCEDURE / FUNCTION 占用整个批
			if (words.Count > 2 && Is(words[0], "CREATE") && (Is(words[1], "PROC") || Is(words[1], "PROCEDURE") || Is(words[1], "FUNCTION")))
			{
				CreateProcedure(c, sql);
				results.Add(new Result());
				return;
			}

			bool catalogs = false;
			foreach (string w in words)
				if (Is(w, "OBJECT_ID") || Array.IndexOf(Catalogs, w.ToLower()) >= 0) catalogs = true;
			if (catalogs) BuildCatalogs(c, s.Database == "master");

			foreach (ArrayList statement in Split(tokens))
				Statement(s, c, statement, results);
		}

		private static bool Is(object word, string keyword)
		{
			return string.Compare((string)word, keyword, true) == 0;
		}

		/// <summary>
		/// 按分号拆分语句；CREATE TRIGGER 只在 END 之后的分号处结束
		/// </summary>
		private static ArrayList Split(ArrayList tokens)
		{
			ArrayList result = new ArrayList();
			ArrayList cur = new ArrayList(), w = new ArrayList();		// 当前语句的词，和其中有意义的词
			foreach (string t in tokens)
			{
				bool trigger = w.Count > 1 && Is(w[0], "CREATE") && (Is(w[1], "TRIGGER") || (w.Count > 2 && Is(w[2], "TRIGGER")));
				// In this stub statements end only at semicolons, whereas T-SQL semicolons are
				// optional; two statements with none between them reach SQLite as one text.
				if (t == ";" && (!trigger || Is(w[w.Count - 1], "END")))
				{
					if (w.Count > 0) result.Add(cur);
					cur = new ArrayList();
					w = new ArrayList();
				}
				else
				{
					cur.Add(t);
					if (!Blank(t)) w.Add(t);
				}
			}
			if (w.Count > 0) result.Add(cur);
			return result;
		}

		private void Statement(Session s, SqliteConnection c, ArrayList tokens, ArrayList results)
		{
			ArrayList w = Words(tokens);
			string first = ((string)w[0]).ToUpper();

			if (first == "CREATE" && w.Count > 2 && Is(w[1], "DATABASE"))
			{
				string db = Name((string)w[2]);
				if (Exists(db)) throw new SqlError(1801, "Database '" + db + "' already exists.");
				Open(db);
				results.Add(new Result());
				return;
			}
			if (first == "SET" && w.Count > 3 && Is(w[1], "IDENTITY_INSERT"))
			{
				string table = Name((string)w[2]).ToLower();
				if (Is(w[3], "ON"))
				{
					if (s.IdentityInsert != null && s.IdentityInsert != table)
						throw new SqlError(8107, "IDENTITY_INSERT is already ON for table '" + s.IdentityInsert +
							"'. Cannot perform SET operation for table '" + table + "'.");
					s.IdentityInsert = table;
				}
				else if (s.IdentityInsert == table) s.IdentityInsert = null;
				results.Add(new Result());
				return;
			}
			// DUMP TRANSACTION / BACKUP LOG ... WITH NO_LOG：截断日志；DBCC SHRINKDATABASE：VACUUM
			if (first == "DUMP" || first == "BACKUP" || first == "DBCC")
			{
				// Every DUMP or BACKUP, whatever its target or options, truncates the WAL, and
				// every DBCC command runs VACUUM, while SQL Server's commands act according to
				// their arguments.
				foreach (string t in w)
					if (Is(t, "DUMP") || Is(t, "BACKUP")) Run(c, "PRAGMA wal_checkpoint(TRUNCATE)");
					else if (Is(t, "DBCC")) Run(c, "VACUUM");
				results.Add(new Result());
				return;
			}
			// 存储过程：EXEC name args 或 name args
			int at = (first == "EXEC" || first == "EXECUTE") ? 1 : 0;
			// Any statement whose first word names a stored procedure runs it, wherever it stands
			// in the batch; SQL Server allows leaving out EXEC only for the first statement of a
			// batch.
			if (w.Count > at)
			{
				string[] proc = Procedure(c, Name((string)w[at]));
				if (proc != null)
				{
					CallProcedure(s, proc, w.GetRange(at + 1, w.Count - at - 1), results);
					return;
				}
				if (at == 1) throw new SqlError(2812, "Could not find stored procedure '" + Name((string)w[1]) + "'.");
			}
			if (first == "INSERT") CheckIdentityInsert(s, c, w);

			Result r = Query(c, Rewrite(tokens));
			if (r.Columns == null && (first == "INSERT" || first == "UPDATE" || first == "DELETE"))
				r.Count = (int)(long)Scalar(c, "SELECT changes()");
			results.Add(r);
		}

		/// <summary>
		/// 标识列只有在本连接为该表设置了 IDENTITY_INSERT ON 时才能插入
		/// </summary>
		private void CheckIdentityInsert(Session s, SqliteConnection c, ArrayList w)
		{
			int i = (w.Count > 1 && Is(w[1], "INTO")) ? 2 : 1;
			if (w.Count <= i + 1 || (string)w[i + 1] != "(") return;
			string table = Name((string)w[i]);
			string identity = IdentityColumn(c, table);
			if (identity == null || s.IdentityInsert == table.ToLower()) return;
			for (int j = i + 2; j < w.Count && (string)w[j] != ")"; j++)
				if (string.Compare(Name((string)w[j]), identity, true) == 0)
					throw new SqlError(544, "Cannot insert explicit value for identity column in table '" + table +
						"' when IDENTITY_INSERT is set to OFF.");
		}

		/// <summary>
		/// 标识列即表的 INTEGER PRIMARY KEY（SQLite 的 rowid 别名）
		/// </summary>
		private static string IdentityColumn(SqliteConnection c, string table)
		{
			string result = null;
			int keys = 0;
			foreach (object[] col in Query(c, "PRAGMA table_info(" + Quote(table) + ")").Rows)
			{
				if (Convert.ToInt32(col[5]) == 0) continue;
				keys++;
				if (((string)col[2]).ToUpper() == "INTEGER") result = (string)col[1];
			}
			return keys == 1 ? result : null;
		}

		/// <summary>
		/// T-SQL 到 SQLite：N'..' 和 0x..，字符串相加，@@VERSION，@@ROWCOUNT，OBJECT_ID('name')
		/// </summary>
		private static string Rewrite(ArrayList tokens)
		{
			StringBuilder sb = new StringBuilder();
			Stack parens = new Stack();
			bool lastJoins = false;			// 前一个词是字符串或 CHAR(n)
			string lastWord = "";
			for (int i = 0; i < tokens.Count; i++)
			{
				string t = (string)tokens[i];
				if (Blank(t)) { sb.Append(t); continue; }
				string next = "";
				int n = i + 1;
				while (n < tokens.Count && Blank((string)tokens[n])) n++;
				if (n < tokens.Count) next = (string)tokens[n];

				string u = t.ToUpper();
				bool joins = false;
				if (u == "OBJECT_ID" && next == "(")
				{
					ArrayList w = Words(tokens.GetRange(n, Math.Min(tokens.Count - n, 7)));
					if (w.Count >= 3 && IsString((string)w[1]) && (string)w[2] == ")")
					{
						string literal = (string)w[1];
						literal = literal.Substring(literal.IndexOf('\'') + 1);
						sb.Append("(SELECT id FROM sysobjects WHERE name = " +
							Quote(Name(literal.Substring(0, literal.Length - 1).Replace("''", "'"))) + ")");
						while ((string)tokens[i] != ")") i++;
						lastWord = ")";
						lastJoins = false;
						continue;
					}
				}
				// @@VERSION becomes a text naming the SQLite version rather than SQL Server's
				// version string.
				if (IsString(t))
				{
					if (t[0] != '\'') t = t.Substring(1);
					joins = true;
				}
				else if (u.StartsWith("0X")) t = "X'" + t.Substring(2) + "'";
				else if (u == "@@VERSION") t = "('SQL Server stand-in (SQLite ' || sqlite_version() || ')')";
				else if (u == "@@ROWCOUNT") t = "changes()";
				else if (t == "(") parens.Push(Is(lastWord, "CHAR") || Is(lastWord, "NCHAR"));
				else if (t == ")") joins = parens.Count > 0 && (bool)parens.Pop();
				else if (t == "+" && (lastJoins || IsString(next) || Is(next, "CHAR") || Is(next, "NCHAR"))) t = "||";
				sb.Append(t);
				lastJoins = joins;
				lastWord = t;
			}
			return sb.ToString();
		}

		// 执行与取值 ***********************************************************
		private static object Scalar(SqliteConnection c, string sql)
		{
			using (SqliteCommand cmd = new SqliteCommand(sql, c)) return cmd.ExecuteScalar();
		}

		/// <summary>
		/// 执行一条 SQLite 语句，读出全部行；列类型按声明类型，没有声明类型时按值
		/// </summary>
		private static Result Query(SqliteConnection c, string sql)
		{
			Result r = new Result();
			try
			{
				using (SqliteCommand cmd = new SqliteCommand(sql, c))
				using (SqliteDataReader dr = cmd.ExecuteReader())
				{
					if (dr.FieldCount == 0) return r;
					int n = dr.FieldCount;
					r.Columns = new string[n];
					r.Types = new char[n];
					for (int i = 0; i < n; i++)
					{
						r.Columns[i] = dr.GetName(i);
						r.Types[i] = TypeOf(dr.GetDataTypeName(i));
					}
					while (dr.Read())
					{
						object[] row = new object[n];
						for (int i = 0; i < n; i++)
							if (dr.IsDBNull(i)) row[i] = null;
							else if (r.Types[i] == 'D') row[i] = ParseDate(dr.GetString(i));
							else if (r.Types[i] == 'F') row[i] = dr.GetDouble(i);
							else row[i] = dr.GetValue(i);
						r.Rows.Add(row);
					}
				}
			}
			catch (SqliteException e)
			{
				// Errors carry SQLite's result code as their number, not a SQL Server error
				// number, along with SQLite's message.
				throw new SqlError((int)e.ErrorCode, e.Message.Replace("\r", "").Replace("\n", " "));
			}
			for (int i = 0; r.Columns != null && i < r.Columns.Length; i++)
				if (r.Types[i] == '?') r.Types[i] = TypeOfValues(r.Rows, i);
			return r;
		}

		private static char TypeOf(string decl)
		{
			string d = decl == null ? "" : decl.ToUpper();
			if (d == "") return '?';
			if (d.IndexOf("DATE") >= 0) return 'D';
			if (d.IndexOf("BIGINT") >= 0) return 'L';
			if (d.IndexOf("SMALLINT") >= 0) return 'S';
			if (d.IndexOf("TINYINT") >= 0) return 'T';
			if (d.IndexOf("INT") >= 0) return 'I';
			if (d.StartsWith("BIT")) return 'B';
			if (Regex.IsMatch(d, "REAL|FLOA|DOUB|DEC|NUMERIC|MONEY")) return 'F';
			if (Regex.IsMatch(d, "BLOB|BINARY|IMAGE")) return 'X';
			return 'N';
		}
		private static char TypeOfValues(ArrayList rows, int i)
		{
			char t = 'I';
			bool any = false;
			foreach (object[] row in rows)
			{
				object v = row[i];
				if (v == null) continue;
				any = true;
				if (v is string) return 'N';
				if (v is byte[]) return 'X';
				if (v is double || v is float || v is decimal) t = 'F';
				else if (t == 'I' && (Convert.ToInt64(v) > int.MaxValue || Convert.ToInt64(v) < int.MinValue)) t = 'L';
			}
			return any ? t : 'N';
		}
		/// <summary>
		/// DATETIME 按插入时的文本保存，这里自己解析
		/// </summary>
		private static DateTime ParseDate(string s)
		{
			DateTime d;
			if (DateTime.TryParse(s, out d)) return d;
			return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
		}
		// **********************************************************************


		// 存储过程 *************************************************************
		private static Regex ProcHead = new Regex(@"^(?:\s+|--[^\n]*|/\*.*?\*/)*CREATE\s+(PROC(?:EDURE)?|FUNCTION)\s+(\S+)(.*?)\bAS\b(.*)$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		/// <summary>
		/// 过程和函数存在同一张表中；类型：过程为 P，函数 RETURNS TABLE 为 IF，RETURNS @变量 TABLE 为 TF，其余为 FN
		/// </summary>
		private void CreateProcedure(SqliteConnection c, string sql)
		{
			Match m = ProcHead.Match(sql);
			if (!m.Success) throw new SqlError(102, "Incorrect syntax near 'PROCEDURE'.");
			string name = Name(m.Groups[2].Value);
			// Only procedures and functions are checked; in SQL Server a table or view with the
			// same name also raises 2714.
			if (Procedure(c, name) != null) throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
			string type = !Is(m.Groups[1].Value, "FUNCTION") ? "P" :
				Regex.IsMatch(m.Groups[3].Value, @"\bRETURNS\s+TABLE\b", RegexOptions.IgnoreCase) ? "IF" :
				Regex.IsMatch(m.Groups[3].Value, @"\bRETURNS\s+@\w+\s+TABLE\b", RegexOptions.IgnoreCase) ? "TF" : "FN";
			using (SqliteCommand cmd = new SqliteCommand("INSERT INTO sysprocedures (name, params, body, type) VALUES (@name, @params, @body, @type)", c))
			{
				cmd.Parameters.Add(new SqliteParameter("@name", name));
				cmd.Parameters.Add(new SqliteParameter("@params", m.Groups[3].Value.Trim()));
				cmd.Parameters.Add(new SqliteParameter("@body", m.Groups[4].Value));
				cmd.Parameters.Add(new SqliteParameter("@type", type));
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// 过程的参数表和过程体，没有这个过程时为 null
		/// </summary>
		private static string[] Procedure(SqliteConnection c, string name)
		{
			using (SqliteCommand cmd = new SqliteCommand("SELECT params, body FROM sysprocedures WHERE name = @name", c))
			{
				cmd.Parameters.Add(new SqliteParameter("@name", name));
				using (SqliteDataReader dr = cmd.ExecuteReader())
					return dr.Read() ? new string[] { dr.GetString(0), dr.GetString(1) } : null;
			}
		}

		/// <summary>
		/// 过程体中的每个 @参数 换成调用时给出的值，作为一个批执行
		/// </summary>
		private void CallProcedure(Session s, string[] proc, ArrayList args, ArrayList results)
		{
			// Arguments bind to the declared parameters by position only and are pasted into the
			// body as raw text. SQL Server also takes @name = value arguments, and where this stub
			// gives NULL for a missing argument, SQL Server uses the parameter's default or raises
			// an error.
			ArrayList values = new ArrayList();
			string v = "";
			foreach (string t in args)
				if (t == ",") { values.Add(v); v = ""; }
				else v += t + " ";
			if (v != "") values.Add(v);

			Hashtable bind = new Hashtable();
			int k = 0;
			foreach (string t in Words(Tokens(proc[0])))
				if (t.StartsWith("@"))
					bind[t.ToLower()] = k < values.Count ? values[k++] : "NULL";

			StringBuilder body = new StringBuilder();
			foreach (string t in Tokens(proc[1]))
				body.Append(bind.ContainsKey(t.ToLower()) ? bind[t.ToLower()] : t);
			Execute(s, body.ToString(), results);
		}
		// **********************************************************************


		// 系统表 ***************************************************************
		private static int Id(string name)
		{
			// Ids are a hash of the lower-case name, so within one process a name gets the same id
			// on every rebuild; SQL Server assigns ids when objects are created.
			return name.ToLower().GetHashCode() & 0x7FFFFFFF;
		}
		private static void Fill(SqliteConnection c, string table, string columns, ArrayList rows)
		{
			Run(c, "DROP TABLE IF EXISTS temp." + table + "; CREATE TEMP TABLE " + table + " (" + columns + ")");
			if (rows.Count == 0) return;
			int n = ((object[])rows[0]).Length;
			string sql = "INSERT INTO temp." + table + " VALUES (@p0";
			for (int i = 1; i < n; i++) sql += ", @p" + i;
			using (SqliteCommand cmd = new SqliteCommand(sql + ")", c))
				foreach (object[] row in rows)
				{
					cmd.Parameters.Clear();
					for (int i = 0; i < n; i++) cmd.Parameters.Add(new SqliteParameter("@p" + i, row[i]));
					cmd.ExecuteNonQuery();
				}
		}

		/// <summary>
		/// 由 SQLite 的结构生成 SQL Server 2000 的系统表（TEMP 表，遮住同名的 main 表）
		/// </summary>
		private void BuildCatalogs(SqliteConnection c, bool master)
		{
			ArrayList objects = new ArrayList(), columns = new ArrayList(), indexes = new ArrayList(),
				keys = new ArrayList(), fkeys = new ArrayList(), depends = new ArrayList(), files = new ArrayList();
			Hashtable colids = new Hashtable();		// "表名.列名" -> colid
			Hashtable pks = new Hashtable();		// "表名.第几个键" -> 列名

			ArrayList all = new ArrayList();		// { id, name, type, sql }
			foreach (object[] o in Query(c, "SELECT type, name, sql FROM main.sqlite_master WHERE type IN ('table', 'view', 'trigger')").Rows)
			{
				string name = (string)o[1], type = (string)o[0];
				type = type == "view" ? "V" : type == "trigger" ? "TR" :
					(name.StartsWith("sqlite_") || name == "sysprocedures") ? "S" : "U";
				all.Add(new object[] { Id(name), name, type, o[2] == null ? "" : o[2] });
			}
			foreach (object[] o in Query(c, "SELECT name, body, type FROM main.sysprocedures").Rows)
				all.Add(new object[] { Id((string)o[0]), o[0], o[2], o[1] });

			foreach (object[] o in all)
			{
				objects.Add(new object[] { o[0], o[1], o[2], o[2] });
				if ((string)o[2] != "U" && (string)o[2] != "S") continue;
				string table = (string)o[1];
				string identity = IdentityColumn(c, table);
				int colid = 0;
				foreach (object[] col in Query(c, "PRAGMA table_xinfo(" + Quote(table) + ")").Rows)
				{
					int hidden = Convert.ToInt32(col[6]), pk = Convert.ToInt32(col[5]);
					if (hidden == 1) continue;
					colid++;
					colids[table.ToLower() + "." + ((string)col[1]).ToLower()] = colid;
					columns.Add(new object[] { o[0], col[1], colid, hidden >= 2 ? 1 : 0, (string)col[1] == identity ? 0x80 : 0 });
					if (pk > 0)
					{
						keys.Add(new object[] { o[0], 1, colid, pk });
						pks[table.ToLower() + "." + pk] = col[1];
					}
				}
				// Only a primary key yields a sysindexes row, always with indid 1; SQL Server's
				// sysindexes also has rows for other indexes and for tables without a clustered
				// index.
				if (pks.ContainsKey(table.ToLower() + ".1")) indexes.Add(new object[] { o[0], 1, "PK_" + table, 0x800 });
			}
			foreach (object[] o in all)
			{
				if ((string)o[2] == "U")
					foreach (object[] fk in Query(c, "PRAGMA foreign_key_list(" + Quote((string)o[1]) + ")").Rows)
					{
						string rtable = ((string)fk[2]).ToLower();
						object to = fk[4] != null ? fk[4] : pks[rtable + "." + (Convert.ToInt32(fk[1]) + 1)];
						fkeys.Add(new object[] { Id(o[1] + ".FK" + fk[0]), o[0], Id(rtable),
							colids[((string)o[1]).ToLower() + "." + ((string)fk[3]).ToLower()],
							to == null ? null : colids[rtable + "." + ((string)to).ToLower()], Convert.ToInt32(fk[1]) + 1 });
					}
				if ((string)o[2] != "U" && (string)o[2] != "S")
					foreach (object[] d in all)
						if (d != o && Regex.IsMatch((string)o[3], @"(?<![\w@#$])" + Regex.Escape((string)d[1]) + @"(?![\w@#$])", RegexOptions.IgnoreCase))
							depends.Add(new object[] { o[0], d[0] });
			}

			string file = (string)Scalar(c, "SELECT file FROM pragma_database_list WHERE name = 'main'");
			string db = Path.GetFileNameWithoutExtension(file);
			files.Add(new object[] { 1, db, file, Pages(file), 0x2 });
			// The log reported is SQLite's -wal file rather than a SQL Server log file, so after
			// the TRUNCATE checkpoint above it measures 0 pages.
			files.Add(new object[] { 2, db + "_log", file + "-wal", Pages(file + "-wal"), 0x40 });

			Fill(c, "sysobjects", "id INT, name NVARCHAR(128), type NVARCHAR(2), xtype NVARCHAR(2)", objects);
			Fill(c, "syscolumns", "id INT, name NVARCHAR(128), colid SMALLINT, iscomputed INT, status TINYINT", columns);
			Fill(c, "sysindexes", "id INT, indid SMALLINT, name NVARCHAR(128), status INT", indexes);
			Fill(c, "sysindexkeys", "id INT, indid SMALLINT, colid SMALLINT, keyno SMALLINT", keys);
			Fill(c, "sysforeignkeys", "constid INT, fkeyid INT, rkeyid INT, fkey SMALLINT, rkey SMALLINT, keyno SMALLINT", fkeys);
			Fill(c, "sysdepends", "id INT, depid INT", depends);
			Fill(c, "sysfiles", "fileid SMALLINT, name NVARCHAR(128), filename NVARCHAR(260), size INT, status INT", files);
			if (master)
			{
				ArrayList dbs = new ArrayList();
				string[] found = Directory.GetFiles(DataDir, "*.db");
				Array.Sort(found);
				foreach (string f in found)
					dbs.Add(new object[] { dbs.Count + 1, Path.GetFileNameWithoutExtension(f), f });
				Fill(c, "sysdatabases", "dbid SMALLINT, name NVARCHAR(128), filename NVARCHAR(260)", dbs);
			}
		}

		/// <summary>
		/// 文件大小，以 8KB 页计（进位）
		/// </summary>
		private static int Pages(string file)
		{
			return File.Exists(file) ? (int)((new FileInfo(file).Length + 8191) / 8192) : 0;
		}
		// **********************************************************************
	}
}
