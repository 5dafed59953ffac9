/*
 * Wraps a System.Data.DataSet in Data with table lookup by index or name, typed reads and writes
 * of single fields, table copying, XML save and load, and CSV export. Name-based members resolve
 * the name with TableIndex and then call the index form. The indexers, TableRowCount, SetTableName
 * and the CSV export check Data and the index, and answer null, -1, false or "". The field reads
 * and writes index the tables directly and let System.Data throw. The typed reads map a NULL field
 * to a default for each type.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

using PelreTec.Framework;

namespace PelreTec.SQL
{
	/// <summary>
	/// Summary description for DataSet.
	/// </summary>
	public class DataSet
	{
		public System.Data.DataSet Data;

		public DataSet(System.Data.DataSet ds)
		{
			Data = ds;
		}
		public DataSet(string xmlFilename)
		{
			// Data stays null when the file does not exist.
			Data = null;
			XmlRead(xmlFilename);
		}
		public DataSet()
		{
			Data = new System.Data.DataSet();
		}
		public bool IsNull
		{
			get { return Data==null; }
		}
		public int TableCount
		{
			// -1 tells a missing DataSet apart from one with zero tables.
			get { return Data==null?-1:Data.Tables.Count; }
		}
		public void Dispose()
		{
			if (Data != null) Data.Dispose();
		}

		/// <summary>
		/// 获取默认表
		/// </summary>
		public DataTable Table 
		{
			get { return this[0]; }
		}
		/// <summary>
		/// 获取指定索引的表
		/// </summary>
		public DataTable this[int TableIdx] 
		{
			get { 
				// TableRowCount returns -1 for a null Data or a bad index, which serves as the
				// bounds check here. A table with 0 rows is still returned.
				if (this.TableRowCount(TableIdx) == -1) return null;
				return (Data.Tables[TableIdx]);
			}
		}
		/// <summary>
		/// 获取指定名字的表
		/// </summary>
		public DataTable this[string TableName] 
		{
			get { 
				return (this[this.TableIndex(TableName)]);
			}
		}
		public int TableIndex(string TableName) 
		{
			if (Data == null) return -1;
			// IndexOf gives -1 for an unknown name, which the checked members treat as out of
			// range.
			return (Data.Tables.IndexOf(TableName));
		}
		public int TableRowCount(int TableIdx) 
		{
			if (Data == null) return -1;
			// TableIdx+1 > Count is the same as TableIdx >= Count; with 2 tables, index 2 is
			// rejected and 1 is accepted.
			if (TableIdx<0 || TableIdx+1>Data.Tables.Count) return -1;
			return (Data.Tables[TableIdx].Rows.Count);
		}
		public int TableRowCount(string TableName) 
		{
			return TableRowCount(TableIndex(TableName));
		}
		public bool SetTableName(int TableIdx, string NewName)
		{
			if (Data != null)
			{
				if (TableIdx<0 || TableIdx+1>Data.Tables.Count) return false;
				Data.Tables[TableIdx].TableName = NewName;
				return true;
			}
			else return false;
		}

		public bool SetTableName(string TableName, string NewName)
		{
			return this.SetTableName(this.TableIndex(TableName), NewName);
		}
		public bool SetFieldValue(int TableIdx, int Row, string FieldName, object NewValue) 
		{
			// There are no checks here: a bad table, row or column throws from System.Data, and
			// true comes back whenever nothing throws.
			Data.Tables[TableIdx].Rows[Row][FieldName] = NewValue;
			return true;
		}
		public bool SetFieldValue(string TableName, int Row, string FieldName, object NewValue) 
		{
			// Looks the table up with Tables[name] directly rather than through TableIndex.
			Data.Tables[TableName].Rows[Row][FieldName] = NewValue;
			return true;
		}
		public object FieldValue(int TableIdx, int Row, string FieldName) 
		{
			return Data.Tables[TableIdx].Rows[Row][FieldName];
		}
		public bool FieldIsNull(int TableIdx, int Row, string FieldName) 
		{
			return Data.Tables[TableIdx].Rows[Row].IsNull(FieldName);
		}
		public string FieldString(int TableIdx, int Row, string FieldName) 
		{
			if (FieldIsNull(TableIdx, Row, FieldName)) 
				return "";
			return Convert.ToString(FieldValue(TableIdx, Row, FieldName));
		}
		public DateTime FieldDateTime(int TableIdx, int Row, string FieldName) 
		{
			if (FieldIsNull(TableIdx, Row, FieldName)) 
				return DateTime.Now;
			return Convert.ToDateTime(FieldValue(TableIdx, Row, FieldName));
		}
		public float FieldFloat(int TableIdx, int Row, string FieldName) 
		{
			if (FieldIsNull(TableIdx, Row, FieldName)) 
				return 0;
			return Convert.ToSingle(FieldValue(TableIdx, Row, FieldName));
		}
		public string FieldDateString(int TableIdx, int Row, string FieldName) 
		{
			if (FieldIsNull(TableIdx, Row, FieldName)) 
				return "";
			return Convert.ToDateTime(FieldValue(TableIdx, Row, FieldName)).ToShortDateString();
		}
		public string FieldMonthAndDay(int TableIdx, int Row, string FieldName) 
		{
			if (FieldIsNull(TableIdx, Row, FieldName)) 
				return "";
			DateTime date = Convert.ToDateTime(FieldValue(TableIdx, Row, FieldName));
			// There is no padding; 25 December gives "12-25".
			return (date.Month + "-" + date.Day);
		}
		public int FieldInt32(int TableIdx, int Row, string FieldName) 
		{
			if (FieldIsNull(TableIdx, Row, FieldName)) 
				return 0;
			return Convert.ToInt32(FieldValue(TableIdx, Row, FieldName));
		}
		public Int64 FieldInt64(int TableIdx, int Row, string FieldName) 
		{
			if (FieldIsNull(TableIdx, Row, FieldName)) 
				return 0;
			return Convert.ToInt64(FieldValue(TableIdx, Row, FieldName));
		}

		public object FieldValue(string TableName, int Row, string FieldName) 
		{
			// An unknown table name gives index -1, and the index form then throws from
			// Tables[-1].
			return FieldValue(TableIndex(TableName), Row, FieldName);
		}
		public bool FieldIsNull(string TableName, int Row, string FieldName) 
		{
			return FieldIsNull(TableIndex(TableName), Row, FieldName);
		}
		public string FieldString(string TableName, int Row, string FieldName) 
		{
			return FieldString(TableIndex(TableName), Row, FieldName);
		}
		public DateTime FieldDateTime(string TableName, int Row, string FieldName) 
		{
			return FieldDateTime(TableIndex(TableName), Row, FieldName);
		}
		public float FieldFloat(string TableName, int Row, string FieldName) 
		{
			return FieldFloat(TableIndex(TableName), Row, FieldName);
		}
		public string FieldDateString(string TableName, int Row, string FieldName) 
		{
			return FieldDateString(TableIndex(TableName), Row, FieldName);
		}
		public string FieldMonthAndDay(string TableName, int Row, string FieldName) 
		{
			return FieldMonthAndDay(TableIndex(TableName), Row, FieldName);
		}
		public int FieldInt32(string TableName, int Row, string FieldName) 
		{
			return FieldInt32(TableIndex(TableName), Row, FieldName);
		}
		public Int64 FieldInt64(string TableName, int Row, string FieldName) 
		{
			return FieldInt64(TableIndex(TableName), Row, FieldName);
		}

		public int CopyTable(ref System.Data.DataSet srcDs) 
		{
			// A null source copies nothing and returns 0.
			if (srcDs == null) return 0;
			if (Data == null) Data = new System.Data.DataSet();
			int i, n = 0;
			for(i=0; i<srcDs.Tables.Count; i++) {
				// Tables whose name already exists here are skipped, and only added tables are
				// counted; copying {A, B} into a set that holds A returns 1.
				if (Data.Tables.Contains(srcDs.Tables[i].TableName)) continue;
				// Copy clones schema and rows, since a DataTable can belong to only one DataSet.
				Data.Tables.Add(srcDs.Tables[i].Copy());
				n++;
			}
			return n;
		}
		public int CopyTable(ref PelreTec.SQL.DataSet srcDs) 
		{
			return this.CopyTable(ref srcDs.Data);
		}
		public void XmlWrite(string xmlFilename) 
		{
			if (Data != null) 
			{
				// FileMode.Create overwrites an existing file.
				FileStream fs = new FileStream(xmlFilename, System.IO.FileMode.Create);
				XmlTextWriter xmlwriter=new XmlTextWriter(fs,Encoding.Unicode);
				// WriteSchema writes the schema inline, so XmlRead (ReadSchema) gets the tables and
				// column types back. The file is written as UTF-16.
				try
				{
					Data.WriteXml(xmlwriter, XmlWriteMode.WriteSchema);
				}
				finally
				{
					xmlwriter.Close();
				}
			}
		}
		public void XmlRead(string xmlFilename) 
		{
			// Dispose does not clear Data. When the file is missing, Data still holds the earlier,
			// disposed object; from the file-name constructor it stays null.
			this.Dispose();
			if (File.Exists(xmlFilename)) {
				FileStream fs = new FileStream(xmlFilename, System.IO.FileMode.Open);
				XmlTextReader xmlreader=new XmlTextReader(fs);
				// A null XmlResolver stops the reader from fetching external resources named in
				// the file.
				xmlreader.XmlResolver = null;
				Data = new System.Data.DataSet();
				try
				{
					// ReadSchema restores tables and column types from the inline schema that
					// XmlWrite puts out.
					Data.ReadXml(xmlreader,XmlReadMode.ReadSchema);
				}
				finally
				{
					xmlreader.Close();
				}
			}
		}
		/// <summary>
		/// 将一个表的内容导出为CSV文件
		/// </summary>
		/// <param name="TableIdx"></param>
		/// <returns></returns>
		public string TableExportToCSV(int TableIdx) 
		{
			if (Data == null) return "";
			if (TableIdx<0 || TableIdx+1>Data.Tables.Count) return "";
			string result = "";

			int iRow, iField;
			for (iField=0; iField<Data.Tables[TableIdx].Columns.Count; iField++)
			{
				// Each column name is quoted, with embedded quotes doubled.
				result += "\"" + Data.Tables[TableIdx].Columns[iField].ColumnName.Replace("\"", "\"\"") + "\"";
				if (iField < Data.Tables[TableIdx].Columns.Count - 1)
					result += ",";
			} 
			for (iRow=0; iRow<Data.Tables[TableIdx].Rows.Count; iRow++)
			{
				// Rows are separated by a single "\n", with no trailing newline. For columns Id
				// and Name and one row (1, a"b), the text is "Id","Name" then "1","a""b".
				result += "\n";
				for (iField=0; iField<Data.Tables[TableIdx].Columns.Count; iField++)
				{
					// Every value is quoted and goes through ToString, so NULL becomes "" and
					// dates use the current culture's format.
					result += 
						"\"" + 
						Data.Tables[TableIdx].Rows[iRow][Data.Tables[TableIdx].Columns[iField].ColumnName].ToString().Replace("\"", "\"\"") + 
						"\"";
					if (iField < Data.Tables[TableIdx].Columns.Count - 1)
						result += ",";
				}
			}
			return result;
		}
		public string TableExportToCSV(string TableName) 
		{
			// An unknown name resolves to -1, which gives an empty string.
			return this.TableExportToCSV(TableIndex(TableName));
		}
	}
}
