/*
 * Reorders a SQL Server script so that each object comes after what it depends on, and writes the
 * result beside the input file. OrderAndSave reads the script into lines and queries sysobjects
 * and sysdepends for pairs of an object name and the name of an object it depends on. It then
 * walks the lines once: GetObjectType classifies each block's first line, and the Get* readers cut
 * the block out while advancing a shared index by ref. Pending SET and comment text waits in
 * fields until the next body picks it up. Blocks are emitted by type, with views, procedures and
 * functions ordered by dependency.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using PelreTec;
using PelreTec.SQL;

namespace SQLUtility
{
	/// <summary>
	/// One parsed script block; Generated is set once the block has been emitted, so no block is
	/// written twice.
	/// </summary>
	public struct SQLObject
	{
		public string Name;
		public SQLObjectType Type;
		public string Script;
		public bool Generated;
	}

	/// <summary>
	/// Only Table, View, TableProperty, Procedure, Function, Trigger, ExtendedProperty and
	/// IfAndDrop blocks are stored in the list. Database and Security text is concatenated into
	/// fields, Set and Comment text is held as pending, and Unknown lines go to the log.
	/// </summary>
	public enum SQLObjectType
	{
		Database = 0,
		Security = 1,
		Table = 2,
		View = 3,
		TableProperty = 4,
		Procedure = 5,
		Function = 6,
		Trigger = 7,
		ExtendedProperty = 8,
		IfAndDrop = 9,
		Set = 10,
		Comment = 11,
		Unknown = 12
	}

	public class SQLReOrder
	{
		public string ErrorDetailed;
		private string[] listSource;
		/// <summary>
		/// Holds boxed SQLObject structs, so any change to an element must be written back by
		/// index.
		/// </summary>
		private ArrayList listObject;

		private string dbObject;
		private string dbSecurity;
		private Connection db;
		/// <summary>
		/// Table 0 has one row per (name, dep_name) pair from the dependency query. Rows with an
		/// empty dep_name are ignored when ordering.
		/// </summary>
		private DataSet dsObjectDep;
		/// <summary>
		/// SET block waiting to be prepended to the next body that GetObjectBody reads.
		/// </summary>
		private string sSetBlock;
		private string sComment;

		public SQLReOrder()
		{
			// The capacity is only a preallocation; the list still grows past it.
			listObject = new ArrayList(32767);
		}

		/// <summary>
		/// Returns the first dependency-table name whose first occurrence in the line has '[', ']',
		/// '.', space or a string edge on both sides. For example, "vOrders" matches "CREATE VIEW
		/// [dbo].[vOrders]", but "Orders" found inside "vOrders" is rejected because 'v' precedes
		/// it. Names come only from the name column, so a table line usually yields "".
		/// </summary>
		private string GetObjectName(string NameLine)
		{
			int Pos, Len;
			string s_name, s_left, s_right;

			for (int i = 0; i < dsObjectDep.TableRowCount(0); i++)
			{
				s_name = dsObjectDep.FieldString(0, i, "name");
				if (s_name != "")
				{
					Pos = NameLine.IndexOf(s_name);
					Len = s_name.Length;

					s_left = SunHelper.StringCopy(NameLine, Pos -1, 1);
					s_right = SunHelper.StringCopy(NameLine, Pos + Len, 1);

					if (Pos >= 0)
					{
						if (s_left == "" || "[]. ".IndexOf(s_left) >= 0)
						{
							if (s_right == "" || "[]. ".IndexOf(s_right) >= 0)
							{
								return s_name;
							}
						}
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Takes the SET line and the next three lines as one block and needs all four to exist.
		/// Otherwise it moves the index to the end, which ends the parse loop. It also discards any
		/// pending comment.
		/// </summary>
		private string GetObjectSet(ref int CurrentIndex)
		{
			string s_set = "";

			if (CurrentIndex + 3 < listSource.Length)
			{
				s_set = listSource[CurrentIndex] + "\r\n" 
					+ listSource[CurrentIndex + 1] + "\r\n"
					+ listSource[CurrentIndex + 2] + "\r\n"
					+ listSource[CurrentIndex + 3] + "\r\n\r\n";
				CurrentIndex += 4;
			}
			else
			{
				CurrentIndex = listSource.Length;
			}

			sComment = "";

			return s_set;
		}

		private string GetObjectComment(ref int CurrentIndex)
		{
			string s_comment = "";

			if (SunHelper.StringCopy(listSource[CurrentIndex].Trim(), 0, 2) == "/*")
			{
				while (CurrentIndex < listSource.Length)
				{
					s_comment = s_comment + listSource[CurrentIndex] + "\r\n";
					CurrentIndex++;

					if (listSource[CurrentIndex - 1].IndexOf("*/") != -1)
					{
						break;
					}
				}
			}
			else
			{
				s_comment = listSource[CurrentIndex] + "\r\n";
				CurrentIndex++;
			}

			return s_comment;
		}

		/// <summary>
		/// The body starts with the pending SET block and comment, then takes lines up to and
		/// including a line that reads "GO" in any case, or up to the end.
		/// </summary>
		private string GetObjectBody(ref int CurrentIndex)
		{
			string s_body = sSetBlock;
			s_body += sComment;
			sComment = "";

			while (CurrentIndex < listSource.Length)
			{
				s_body = s_body + listSource[CurrentIndex] + "\r\n";
				CurrentIndex++;

				if (listSource[CurrentIndex - 1].Trim().ToUpper() == "GO")
				{
					break;
				}
			}

			// When a SET block preceded the body, the next four non-blank lines after GO are
			// attached as well, and the pending block is cleared so it cannot prefix a later
			// object.
			if (sSetBlock != "")
			{
				while (CurrentIndex < listSource.Length && listSource[CurrentIndex] == "")
				{
					CurrentIndex++;
				}
				s_body = s_body + GetObjectSet(ref CurrentIndex) + "\r\n";
			}
			
			sSetBlock = "";

			return s_body;
		}

		/// <summary>
		/// GO lines are kept until a line starting with "USE " has been seen; the first GO after it
		/// ends the block.
		/// </summary>
		private string GetObjectDatabase(ref int CurrentIndex)
		{
			string s_database = sComment;
			sComment = "";
			bool BlockFind = false;

			while (CurrentIndex < listSource.Length)
			{
				s_database = s_database + listSource[CurrentIndex] + "\r\n";
				CurrentIndex++;

				if (BlockFind && listSource[CurrentIndex - 1].Trim().ToUpper() == "GO")
				{
					break;
				}

				if (listSource[CurrentIndex - 1].Trim().ToUpper().IndexOf("USE ") == 0)
				{
					BlockFind = true;
				}
			}
			
			return s_database;
		}

		/// <summary>
		/// Marks the object as generated before recursing, so a dependency cycle cannot loop
		/// forever. Example: if procedure P depends on view V and P comes first in the file, the
		/// row (P, V) emits V and then P. When the outer loop later reaches V, it returns "".
		/// </summary>
		private string GenerateNamedObject(int Index)
		{
			SQLObject obj = (SQLObject)listObject[Index];

			if (obj.Generated || obj.Name == "")
			{
				return "";
			}

			obj.Generated = true;
			// SQLObject is a struct, so obj is a copy and must be stored back.
			listObject[Index] = obj;

			string s_object = "";
			string s_name, s_depname;

			for (int i = 0; i < dsObjectDep.TableRowCount(0); i++)
			{
				s_name = dsObjectDep.FieldString(0, i, "name");
				s_depname = dsObjectDep.FieldString(0, i, "dep_name");

				if (s_name != "" && s_name == obj.Name && s_depname != "")
				{
					for (int j = 0; j < listObject.Count; j++)
					{
						if (j != Index)
						{
							if (!((SQLObject)listObject[j]).Generated)					
							{
								if (((SQLObject)listObject[j]).Name == s_depname)
								{
									s_object = s_object + GenerateNamedObject(j);
								}
							}
						}
					}
				}
			}

			return s_object + obj.Script + "\r\n";
		}

		private SQLObjectType GetObjectType(string sLine, ref string name)
		{
			// Spaces are removed and the text is upper-cased, so "create  view" and "CREATE VIEW"
			// match alike. The checks below test prefixes in order, and the first match wins.
			string s_reline = sLine.Replace(" ", "").ToUpper();
			
			name = "";

			// 类型判断
			if (s_reline.IndexOf("CREATETABLE") == 0)
			{
				name = GetObjectName(sLine);
				return SQLObjectType.Table;
			}
			else if (s_reline.IndexOf("CREATEVIEW") == 0)
			{
				name = GetObjectName(sLine);
				return SQLObjectType.View;
			}
			else if (s_reline.IndexOf("CREATEPROCEDURE") == 0)
			{
				name = GetObjectName(sLine);
				return SQLObjectType.Procedure;
			}
			else if (s_reline.IndexOf("CREATEFUNCTION") == 0)
			{
				name = GetObjectName(sLine);
				return SQLObjectType.Function;
			}
			else if (s_reline.IndexOf("ALTERTABLE") == 0)
			{
				return SQLObjectType.TableProperty;
			}
			else if (s_reline.IndexOf("CREATEINDEX") == 0)
			{
				return SQLObjectType.TableProperty;
			}
			else if (s_reline.IndexOf("CREATECLUSTEREDINDEX") == 0)
			{
				return SQLObjectType.TableProperty;
			}
			else if (s_reline.IndexOf("EXECSP_ADDEXTENDEDPROPERTY") == 0)
			{
				return SQLObjectType.ExtendedProperty;
			}
			else if (s_reline.IndexOf("CREATETRIGGER") == 0)
			{
				// Triggers get no name, so GenerateNamedObject skips them and they wait for the
				// trigger pass.
				return SQLObjectType.Trigger;
			}
			else if (s_reline.IndexOf("IFEXISTS") == 0)
			{
				if (s_reline.IndexOf("SYSDATABASES") != -1)
				{
					return SQLObjectType.Database;
				}
				else
				{
					return SQLObjectType.IfAndDrop;
				}
			}
			else if (s_reline.IndexOf("SETQUOTED_IDENTIFIER") == 0)
			{
				return SQLObjectType.Set;
			}
			else if (s_reline.IndexOf("--") == 0)
			{
				return SQLObjectType.Comment;
			}
			else if (s_reline.IndexOf("/*") == 0)
			{
				return SQLObjectType.Comment;
			}
			else if (s_reline.IndexOf("IFNOTEXISTS") == 0)
			{
				if (s_reline.IndexOf("SYSLOGINS") != -1)
				{
					return SQLObjectType.Security;
				}
				else if (s_reline.IndexOf("SYSUSERS") != -1)
				{
					return SQLObjectType.Security;
				}
				else
				{
					return SQLObjectType.Unknown;
				}
			}
			else if (s_reline.IndexOf("EXECSP_ADDSRVROLEMEMBER") == 0)
			{
				return SQLObjectType.Security;
			}
			else if (s_reline.IndexOf("EXECSP_ADDROLEMEMBER") == 0)
			{
				return SQLObjectType.Security;
			}
			else
			{
				return SQLObjectType.Unknown;
			}
		}

		/// <summary>
		/// Emits every block of the given type that has not been emitted yet, in file order, and
		/// marks each one as generated.
		/// </summary>
		private string GenerateObject(SQLObjectType ot)
		{
			SQLObject obj;
			string s_object = "";

			for (int i = 0; i < listObject.Count; i++)
			{
				obj = (SQLObject)listObject[i];

				if (!obj.Generated && obj.Type == ot)
				{
					s_object = s_object + obj.Script + "\r\n";
					obj.Generated = true;
					listObject[i] = obj;
				}
			}

			return s_object;
		}

		public bool OrderAndSave(string inputFile, string conn)
		{
			listObject.Clear();
			dbObject = "";
			dbSecurity = "";
			sSetBlock = "";
			sComment = "";
			ErrorDetailed = "";
			
			// 获取源文件编码
			Encoding enc = SunHelper.FileGetEncoding(inputFile);

			// 读取源文件到数组
			if (!SunHelper.FileReadLine(inputFile, ref listSource, ref ErrorDetailed))
			{
				return false;
			}

			// 连接数据库
			db = new Connection(conn);

			// 提取 INDEX & VIEW & PROCEDURE & FUNCTION 相关性
			string sSQL = @"
				SELECT DISTINCT sysobjects_all.name, sysobjects_dep.name AS dep_name FROM sysobjects sysobjects_dep
				RIGHT OUTER JOIN sysdepends ON sysobjects_dep.id = sysdepends.depid 
				RIGHT OUTER JOIN sysobjects sysobjects_all ON sysdepends.id = sysobjects_all.id
				WHERE sysobjects_all.type = 'V' OR sysobjects_all.type = 'P' OR sysobjects_all.type ='FN' OR sysobjects_all.type = 'TR'
				OR sysobjects_all.type = 'IF' OR sysobjects_all.type = 'TF'";
			dsObjectDep = db.DataSet(sSQL);

			if (dsObjectDep.IsNull)
			{
				return false;
			}

			// 解析数组到结构体中
			int UnknownObjectCount = 0;
			string UnknownObject = "";

			string s_line;
			int i;
			// Each branch advances i by at least one line, through the readers' ref index, so the
			// loop always ends.
			for (i = 0; i < listSource.Length; )
			{
				s_line = listSource[i];
				if (s_line.Trim() == "")
				{
					i++;
					continue;
				}

				SQLObject obj = default(SQLObject);
				obj.Type = GetObjectType(s_line, ref obj.Name);

				if (obj.Type == SQLObjectType.Unknown)
				{
					// The pending comment is dropped so it does not attach to the next recognised
					// block; the unknown line is logged with its 1-based line number.
					sComment = "";

					UnknownObject += (i + 1) + "\t" + s_line + "\r\n";
					UnknownObjectCount++;
					i += 1;
				}
				else if (obj.Type == SQLObjectType.Set)
				{
					sSetBlock = GetObjectSet(ref i);
				}
				else if (obj.Type == SQLObjectType.Comment)
				{
					sComment += GetObjectComment(ref i);
				}
				else if (obj.Type == SQLObjectType.Database)
				{
					dbObject += GetObjectDatabase(ref i);
				}
				else if (obj.Type == SQLObjectType.Security)
				{				
					dbSecurity += GetObjectBody(ref i);
				}
				else
				{
					obj.Script = GetObjectBody(ref i);
					obj.Generated = false;
					listObject.Add(obj);
				}
			}

			// Output order: database block, drops, tables, table properties, dependency-ordered
			// named objects, triggers, extended properties, then security.
			string s_object = dbObject;
			s_object += GenerateObject(SQLObjectType.IfAndDrop);
			s_object += GenerateObject(SQLObjectType.Table);
			s_object += GenerateObject(SQLObjectType.TableProperty);

			// Named objects are emitted in file order, except that each one pulls its unemitted
			// dependencies in ahead of itself.
			for (i = 0; i < listObject.Count; i++)
			{
				s_object += GenerateNamedObject(i);
			}

			s_object += GenerateObject(SQLObjectType.Trigger);
			s_object += GenerateObject(SQLObjectType.ExtendedProperty);

			s_object += dbSecurity;
			dsObjectDep.Dispose();

			// The name part of the extension is prefixed, so "a.sql" becomes "aorder.sql" and, on
			// the next line, "alog.sql".
			string outputFile = Path.ChangeExtension(inputFile, null) + Path.GetExtension(inputFile).Replace(".", "order.");
			string logFile = Path.ChangeExtension(inputFile, null) + Path.GetExtension(inputFile).Replace(".", "log.");

			try
			{
				// Both files are written in the encoding detected for the source file.
				StreamWriter OutFile = new StreamWriter(outputFile, false, enc);
				OutFile.WriteLine(s_object);
				OutFile.Close();
			}
			catch (Exception e)
			{
				ErrorDetailed = e.Message;
				return false;
			}

			try
			{
				StreamWriter LogFile = new StreamWriter(logFile, false, enc);

				if (UnknownObjectCount > 0)
				{
					LogFile.WriteLine("=====SQLUtility：以下脚本内容无法被识别，请检查格式是否正确，并和作者联系进行改进=====");
					LogFile.WriteLine(UnknownObject);
				}

				LogFile.Close();
			}
			catch (Exception e)
			{
				ErrorDetailed = e.Message;
				return false;
			}

			// On success ErrorDetailed carries a message that lists the output and log paths.
			ErrorDetailed = "SQL脚本已经被成功排序，并保存到如下文件：\r\n\r\n排序结果："
				+ outputFile + "\r\n排序日志：" 
				+ logFile;

			return true;
		}
	}
}
