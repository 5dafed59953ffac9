/*
 * Wraps a SqlDataReader in Data and reads columns of the current row by name, turning NULL into a
 * fixed default for each type. Read, Close and HasRows allow a null Data, but each Field method
 * calls GetOrdinal on Data directly. They therefore need an assigned reader that Read has
 * positioned on a row. Fill copies all remaining rows into a web DropDownList and closes the
 * reader.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.IO;
using System.Drawing;

namespace PelreTec.SQL
{
	/// <summary>
	/// Summary description for DataReader.
	/// </summary>
	public class DataReader
	{
		public SqlDataReader Data;

		//构造函数
		public DataReader()
		{
			Data = null;
		}

		public bool IsNull
		{
			get { return Data==null;}
		}
		public bool HasRows
		{
			get {return Data==null?false:Data.HasRows; }
		}
		public void Close()
		{
			if (Data != null) Data.Close();
		}
		public bool Read()
		{
			if (Data != null) return Data.Read();
			else return false;
		}
		public object FieldValue(string FieldName)
		{
			// GetOrdinal throws when the name is not a column of the result.
			int i = Data.GetOrdinal(FieldName);
			return Data.GetValue(i);
		}
		public bool FieldIsNull(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			return Data.IsDBNull(i);
		}
		public string FieldString(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			if (Data.IsDBNull(i)) return "";
			return Convert.ToString(Data.GetValue(i));
		}
		public DateTime FieldDateTime(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			// A NULL value yields the current date and time.
			if (Data.IsDBNull(i)) return DateTime.Now;
			return Convert.ToDateTime(Data.GetValue(i));
		}
		public float FieldFloat(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			if (Data.IsDBNull(i)) return 0;
			return Convert.ToSingle(Data.GetValue(i));
		}
		public string FieldDateString(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			if (Data.IsDBNull(i)) return "";
			return Convert.ToDateTime(Data.GetValue(i)).ToShortDateString();
		}
		public string FieldMonthAndDay(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			if (Data.IsDBNull(i)) return "";
			DateTime date = Convert.ToDateTime(Data.GetValue(i));
			// Month and day are not padded; 5 March gives "3-5".
			return date.Month.ToString() + "-" + date.Day.ToString();
		}
		public int FieldInt32(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			if (Data.IsDBNull(i)) return 0;
			return Convert.ToInt32(Data.GetValue(i));
		}
		public Int64 FieldInt64(string FieldName)
		{
			int i = Data.GetOrdinal(FieldName);
			if (Data.IsDBNull(i)) return 0;
			return Convert.ToInt64(Data.GetValue(i));
		}
		public Bitmap FieldBitmap(string FieldName)
		{	
			int i = Data.GetOrdinal(FieldName);
			if (Data.IsDBNull(i)) return null;
			byte[] binary = (byte[])Data.GetSqlBinary(i);
			// An empty value gives null instead of an image. Any other bytes go to Bitmap, which
			// throws if it cannot read them as an image.
			if (binary.Length <= 0) return null;
			MemoryStream stream = new MemoryStream(binary);
			return new Bitmap(stream);
		}

		public int Fill(string valueField, string textField, string textField2,
			ref DropDownList Source, string AllItemText)
		{
			Source.Items.Clear();
			// A non-empty AllItemText adds a first item whose value is an empty string.
			if (AllItemText != "")
				Source.Items.Add(new ListItem(AllItemText, ""));
			if (Data == null) return 0;
			while (this.Read()) 
			{
				ListItem item = new 
					ListItem(FieldString(textField) + (textField2 != "" ? " " + FieldString(textField2) : ""), FieldString(valueField));
				Source.Items.Add(item);
			}
			// The reader is fully read and closed here, so it cannot be read again.
			Data.Close();
			Source.SelectedIndex = 0;
			// The count includes the AllItemText item when one was added.
			return Source.Items.Count;
		}
	}
}
