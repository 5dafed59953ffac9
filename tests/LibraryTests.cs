// 不需要数据库的部分：DataSet、SunException、Connection 的字符串
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using PelreTec.Framework;
using PelreTec.SQL;
using Xunit;

public class LibraryTests
{
	/// <summary>
	/// Round-trips a DataSet through XmlWrite and the constructor that takes a file, checking that
	/// each column comes back with its declared type (int, DateTime, byte[], long) rather than only
	/// its text.
	/// </summary>
	[Fact]
	public void XmlWriteThenXmlReadKeepsTablesRowsAndTypes()
	{
		PelreTec.SQL.DataSet ds = new PelreTec.SQL.DataSet();
		DataTable t = ds.Data.Tables.Add("item");
		t.Columns.Add("id", typeof(int));
		t.Columns.Add("name", typeof(string));
		t.Columns.Add("made", typeof(DateTime));
		t.Columns.Add("pic", typeof(byte[]));
		t.Rows.Add(new object[] { 1, "a", new DateTime(2026, 1, 2), new byte[] { 1, 255 } });
		// The second row holds DBNull in every column but id, so FieldIsNull can be checked after
		// reading back.
		t.Rows.Add(new object[] { 2, DBNull.Value, DBNull.Value, DBNull.Value });
		// A second table with no rows checks that empty tables are still written and counted,
		// giving TableCount 2.
		ds.Data.Tables.Add("other").Columns.Add("x", typeof(long));
		string file = Path.GetTempFileName();
		ds.XmlWrite(file);

		PelreTec.SQL.DataSet back = new PelreTec.SQL.DataSet(file);
		Assert.Equal(2, back.TableCount);
		Assert.Equal(2, back.TableRowCount("item"));
		Assert.Equal(typeof(int), back["item"].Columns["id"].DataType);
		Assert.Equal(typeof(DateTime), back["item"].Columns["made"].DataType);
		Assert.Equal(typeof(byte[]), back["item"].Columns["pic"].DataType);
		Assert.Equal(typeof(long), back["other"].Columns["x"].DataType);
		Assert.Equal("a", back.FieldString("item", 0, "name"));
		// Assert.Equal on byte arrays compares them element by element, so this checks the stored
		// bytes and not the reference.
		Assert.Equal(new byte[] { 1, 255 }, back.FieldValue("item", 0, "pic"));
		Assert.True(back.FieldIsNull("item", 1, "name"));
	}

	[Fact]
	public void TableExportToCsvQuotesEveryFieldAndDoublesQuotes()
	{
		PelreTec.SQL.DataSet ds = new PelreTec.SQL.DataSet();
		DataTable t = ds.Data.Tables.Add("t");
		t.Columns.Add("say \"it\"");
		t.Columns.Add("n", typeof(int));
		t.Rows.Add(new object[] { "He said \"hi\"", 1 });
		t.Rows.Add(new object[] { DBNull.Value, 2 });
		// Expected CSV: the header row comes first, every field is wrapped in quotes with inner
		// quotes doubled, the int 1 is quoted too, and DBNull becomes an empty quoted field. Rows
		// are separated by a bare \n, with no trailing newline.
		Assert.Equal("\"say \"\"it\"\"\",\"n\"\n\"He said \"\"hi\"\"\",\"1\"\n\"\",\"2\"", ds.TableExportToCSV("t"));
		// Only table index 0 exists, so index 1 names no table, and the export returns the empty
		// string instead of throwing.
		Assert.Equal("", ds.TableExportToCSV(1));
	}

	[Fact]
	public void SunExceptionCarriesCodeAndFormatsItsChain()
	{
		Exception inner = null;
		// Produces a real FormatException with a stack trace, to serve as the inner exception of
		// the chain.
		try { int.Parse("x"); } catch (Exception e) { inner = e; }
		SunException ex = new SunException(this, 5, "disk full", inner, false);
		Assert.Equal(5, ex.Code);
		// The message is the given text with "(Code=n) " in front of it.
		Assert.Equal("(Code=5) disk full", ex.Message);
		// FormatExceptions writes each exception of the chain as "[type: message]", and the inner
		// FormatException must appear as well.
		string log = SunException.FormatExceptions(ex);
		Assert.Contains("[PelreTec.Framework.SunException: (Code=5) disk full]", log);
		Assert.Contains("[System.FormatException: ", log);
		// 没有文件名的栈帧不写 " in 文件:行"
		Assert.DoesNotContain(" in :", log);
	}

	[Fact]
	public void SunExceptionLogsToTraceWhenGlobalSwitchIsOn()
	{
		StringWriter sw = new StringWriter();
		TextWriterTraceListener listener = new TextWriterTraceListener(sw);
		// Trace.Listeners is global, so the listener is removed in finally even if a constructor
		// throws; otherwise it would keep capturing trace output from other tests.
		Trace.Listeners.Add(listener);
		try
		{
			// The last argument decides whether the constructor writes its formatted chain to
			// Trace: true for code 7, false for the second exception.
			new SunException(this, 7, "logged", true);
			new SunException("not logged", false);
		}
		finally { Trace.Listeners.Remove(listener); }
		Assert.Contains("[PelreTec.Framework.SunException: (Code=7) logged]", sw.ToString());
		Assert.DoesNotContain("not logged", sw.ToString());
	}

	[Fact]
	public void FormatStringAndFormatDataWriteSqlLiterals()
	{
		// FormatString doubles single quotes and turns line breaks into CHAR concatenations: \r\n
		// becomes CHAR(13) + CHAR(10) and a lone \n becomes CHAR(10). The outer quotes are left to
		// the caller.
		Assert.Equal("a''b' + CHAR(13) + CHAR(10) + 'c' + CHAR(10) + 'd", Connection.FormatString("a'b\r\nc\nd"));
		// FormatData adds the enclosing quotes itself for string and char values.
		Assert.Equal("'it''s'", Connection.FormatData(typeof(string), "it's"));
		Assert.Equal("'x'", Connection.FormatData(typeof(char), 'x'));
		// byte[] becomes a 0x hex literal with two uppercase digits per byte: 1, 10 and 255 give
		// 01, 0A and FF.
		Assert.Equal("0x010AFF", Connection.FormatData(typeof(byte[]), new byte[] { 1, 10, 255 }));
		Assert.Equal("42", Connection.FormatData(typeof(int), 42));
		DateTime d = new DateTime(2026, 3, 5, 6, 7, 8);
		// DateTime text follows the current culture's ToString(), so the expected value is built
		// the same way.
		Assert.Equal("'" + d.ToString() + "'", Connection.FormatData(typeof(DateTime), d));
	}

	[Fact]
	public void ConnectionStringsChooseTheirLogin()
	{
		// With only server and database the string uses integrated security. Adding a user and
		// password sets Integrated Security=NO and appends UID and PWD.
		Assert.Equal("Persist Security Info=False;Integrated Security=SSPI;Connect Timeout=30;database=db;server=srv",
			Connection.dsnSqlServer("srv", "db"));
		Assert.Equal("Persist Security Info=False;Integrated Security=NO;Connect Timeout=30;database=db;server=srv;UID=sa;PWD=pw",
			Connection.dsnSqlServer("srv", "db", "sa", "pw"));
		// Access strings name only the provider and data source; a password adds Persist Security
		// Info and the Jet database password.
		Assert.Equal("Provider=microsoft.jet.oledb.4.0;Data Source=a.mdb", Connection.dsnAccess("a.mdb"));
		Assert.Equal("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=a.mdb;Persist Security Info=False;Jet OLEDB:Database Password=pw",
			Connection.dsnAccess("a.mdb", "pw"));
	}
}
