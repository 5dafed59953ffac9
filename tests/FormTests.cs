// SQLUtility 的各项工作：经窗体自己的事件处理函数，对话框由 Ui 的计时器回答
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using PelreTec.SQL;
using PelreTec.Windows;
using SQLUtility;
using Xunit;

public class FormTests
{
	/// <summary>
	/// A 32-digit GUID without dashes makes each path new, and nothing is created here. A test can
	/// therefore check afterwards whether the code under test wrote the file.
	/// </summary>
	private static string Temp(string ext)
	{
		return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
	}
	/// <summary>
	/// Reads the private report box of the one shared FormProgress.Progress. Tests call this after
	/// Ui.Run returns, so it holds what the last run wrote.
	/// </summary>
	private static string Report()
	{
		return ((RichTextBox)Ui.Field(FormProgress.Progress, "mmoReport")).Text;
	}

	[Fact]
	public void FormMainConnectsListsDatabasesAndShowsTheLog()
	{
		string db = Db.Create();
		Ui.Run(delegate() {
			FormMain f = new FormMain();
			f.Show();
			((ComboBox)Ui.Field(f, "cboServer")).Text = Db.Server;
			((TextBox)Ui.Field(f, "txtUser")).Text = "sa";
			((TextBox)Ui.Field(f, "txtPassword")).Text = "x";
			// Handlers are private, so Ui.Call invokes them by reflection with the form as sender,
			// as a click would.
			Ui.Call(f, "btnConnect_Click");
			Assert.Contains("stand-in", ((Label)Ui.Field(f, "lblVersion")).Text);
			ComboBox dbs = (ComboBox)Ui.Field(f, "cboDatabase");
			Assert.Contains(db, dbs.Items.Cast<string>());
			// Setting SelectedItem raises the combo's selection change. The test relies on that
			// handler to refresh lblLog.
			dbs.SelectedItem = db;
			Assert.Contains(db + ".db-wal", ((Label)Ui.Field(f, "lblLog")).Text);
			f.Close();
		});
	}

	/// <summary>
	/// 全选当前数据库的表并导出
	/// </summary>
	private static void Export(params string[] replies)
	{
		Ui.Run(delegate() {
			FormExport f = new FormExport();
			f.Show();
			((CheckBox)Ui.Field(f, "chkExport")).Checked = true;
			Ui.Call(f, "btnExport_Click");
			f.Close();
		}, replies);
	}

	[Fact]
	public void ExportWritesNonEmptyTablesWithoutComputedColumns()
	{
		// Table item has a computed column, total, which the export must leave out. Table empty
		// has no rows, so the two tables end up in different counters.
		Db.Use(Db.Create("CREATE TABLE item (id INTEGER PRIMARY KEY, name TEXT, qty INT, price MONEY, total AS (qty*price))",
			"CREATE TABLE empty (x INT)", "INSERT INTO item (name, qty, price) VALUES ('a', 2, 1.5)",
			"INSERT INTO item (name, qty, price) VALUES ('b', 1, 3)"));
		string file = Temp(".xml");
		Export(file);
		Assert.Equal(1, FormProgress.Progress.CountSucc);
		// Of the two tables, item counts as a success and empty as passed, matching the no-data
		// line in the report.
		Assert.Equal(1, FormProgress.Progress.CountPassed);
		Assert.Contains("empty <<没有数据>>", Report());
		PelreTec.SQL.DataSet ds = new PelreTec.SQL.DataSet(file);
		Assert.Equal(1, ds.TableCount);
		Assert.Equal(2, ds.TableRowCount("item"));
		Assert.False(ds["item"].Columns.Contains("total"));
		Assert.Equal("b", ds.FieldString("item", 1, "name"));
	}

	[Fact]
	public void CancellingAnExportAsksFirstAndWritesNoFile()
	{
		// Forty tables keep the progress window busy long enough for Ui's 20 ms timer to press its
		// cancel button.
		string[] tables = new string[40];
		for (int i = 0; i < tables.Length; i++) tables[i] = "CREATE TABLE t" + i + " (x INT)";
		Db.Use(Db.Create(tables));
		string file = Temp(".xml");
		// Replies in order: the file path, then 取消 for the progress window's cancel button, then
		// Yes to the confirmation box.
		Export(file, "取消", "Yes");
		Assert.Contains("您确定要取消数据导出吗？", Ui.Messages.ToArray());
		Assert.False(File.Exists(file));
		Assert.True(FormProgress.Progress.CountPassed < tables.Length);
	}

	/// <summary>
	/// 导出文件的格式：child 在前（按名字排序），parent 在后
	/// </summary>
	private static string ExportFile()
	{
		PelreTec.SQL.DataSet ds = new PelreTec.SQL.DataSet();
		DataTable child = ds.Data.Tables.Add("child");
		child.Columns.Add("cid", typeof(int));
		child.Columns.Add("pid", typeof(int));
		child.Columns.Add("note", typeof(string));
		// The note values carry a quote and a line break, so the import must keep both intact.
		child.Rows.Add(new object[] { 10, 5, "it's" });
		child.Rows.Add(new object[] { 11, 7, "two\r\nlines" });
		DataTable parent = ds.Data.Tables.Add("parent");
		parent.Columns.Add("pid", typeof(int));
		parent.Columns.Add("name", typeof(string));
		parent.Rows.Add(new object[] { 5, "a" });
		parent.Rows.Add(new object[] { 7, "b" });
		string file = Temp(".xml");
		ds.XmlWrite(file);
		return file;
	}

	[Fact]
	public void ImportInsertsParentsFirstKeepsIdsAndCountsFailedRows()
	{
		// Parent row 7 already exists, so of the exported parent rows 5 and 7 only 5 can be
		// inserted. Because child.pid is NOT NULL and references parent, parents must be inserted
		// first.
		string db = Db.Create("CREATE TABLE parent (pid INTEGER PRIMARY KEY, name TEXT)",
			"CREATE TABLE child (cid INTEGER PRIMARY KEY, pid INT NOT NULL REFERENCES parent(pid), note TEXT)",
			"SET IDENTITY_INSERT parent ON; INSERT INTO parent (pid, name) VALUES (7, 'old'); SET IDENTITY_INSERT parent OFF");
		Db.Use(db);
		Ui.Run(delegate() {
			FormImport f = new FormImport();
			f.Show();
			Assert.Equal(2, ((CheckedListBox)Ui.Field(f, "chklstImport")).CheckedItems.Count);
			Ui.Call(f, "btnImport_Click");
			f.Close();
		}, ExportFile(), "Yes", "Yes");
		Assert.Equal(2, Ui.Messages.Count);
		Assert.StartsWith("parent 出现异常", (string)Ui.Messages[1]);
		Assert.Contains("parent <<共2条，成功导入1条，另有1条无法导入>>", Report());
		// Both child rows succeed, because pid 5 was just imported and pid 7 already existed.
		Assert.Contains("child 共2条，成功导入2条", Report());
		Assert.Equal(1, FormProgress.Progress.CountError);
		Connection c = Db.Conn(db);
		Assert.Equal("a", c.RecordValue("SELECT name FROM parent WHERE pid = 5", "name", ""));
		// cid 11 shows that ids come from the file rather than the identity, which would have
		// given 1 and 2.
		Assert.Equal("two\r\nlines", c.RecordValue("SELECT note FROM child WHERE cid = 11 AND pid = 7", "note", ""));
	}

	[Fact]
	public void DataCheckCountsRowsWhoseKeyExistsAndSkipsTablesWithoutKey()
	{
		// Here child has no primary key, so only parent is checked, and its row 7 already exists.
		Db.Use(Db.Create("CREATE TABLE parent (pid INTEGER PRIMARY KEY, name TEXT)", "CREATE TABLE child (cid INT, pid INT, note TEXT)",
			"SET IDENTITY_INSERT parent ON; INSERT INTO parent (pid, name) VALUES (7, 'old'); SET IDENTITY_INSERT parent OFF"));
		Ui.Run(delegate() {
			FormImport f = new FormImport();
			f.Show();
			Ui.Call(f, "button2_Click");
			f.Close();
		}, ExportFile());
		Assert.Contains("parent <<共2条数据中有1条已存在>>", Report());
		Assert.Contains("child 没有主键，不需要进行检测", Report());
		Assert.Equal(1, FormProgress.Progress.CountPassed);
		Assert.Equal(1, FormProgress.Progress.CountError);
	}

	[Fact]
	public void ScriptReorderPutsUsedViewsFirstAndLogsUnknownLines()
	{
		Db.Use(Db.Create("CREATE TABLE t (a INT)", "CREATE VIEW v_used AS SELECT a FROM t", "CREATE VIEW v_user AS SELECT a FROM v_used",
			"CREATE FUNCTION f_rows () RETURNS TABLE AS RETURN (SELECT a FROM t)"));
		string file = Temp(".sql");
		// The script lists v_user before the table and the view it depends on, and adds a PRINT
		// line that belongs to no object.
		File.WriteAllText(file, "CREATE VIEW dbo.v_user\r\nAS\r\nSELECT a FROM dbo.v_used\r\nGO\r\n\r\nCREATE TABLE [dbo].[t] (\r\n\t[a] [int] NULL\r\n)\r\nGO\r\n\r\n" +
			"CREATE VIEW dbo.v_used\r\nAS\r\nSELECT a FROM dbo.t\r\nGO\r\n\r\nPRINT 'hello'\r\n\r\n" +
			"CREATE FUNCTION dbo.f_rows ()\r\nRETURNS TABLE\r\nAS\r\nRETURN (SELECT a FROM dbo.t)\r\nGO\r\n");
		Ui.Run(delegate() {
			Ui.Call(new FormMain(), "btnReOrder_Click");
		}, file, "OK");
		Assert.StartsWith("SQL脚本已经被成功排序", (string)Ui.Messages[0]);
		// Output file names drop the .sql from the input path and append order.sql and log.sql.
		string name = file.Substring(0, file.Length - 4);
		string order = File.ReadAllText(name + "order.sql");
		Assert.True(order.IndexOf("CREATE TABLE [dbo].[t]") < order.IndexOf("CREATE VIEW dbo.v_used"));
		Assert.True(order.IndexOf("CREATE VIEW dbo.v_used") < order.IndexOf("CREATE VIEW dbo.v_user"));
		// 表值函数（类型 IF）也要写出
		Assert.True(order.IndexOf("CREATE TABLE [dbo].[t]") < order.IndexOf("CREATE FUNCTION dbo.f_rows"));
		Assert.Contains("16\tPRINT 'hello'", File.ReadAllText(name + "log.sql"));
	}

	[Fact]
	public void LogTruncLeavesASmallerLog()
	{
		// Writing and then deleting a 3,000,000-byte blob grows the log, so truncation has
		// something to free.
		string db = Db.Create("CREATE TABLE big (b BLOB)", "INSERT INTO big (b) VALUES (zeroblob(3000000))", "DELETE FROM big");
		Db.Use(db);
		string file;
		int before, after = 0;
		DMO.dmo.LogGetSize(out file, out before);
		Ui.Run(delegate() {
			FormMain f = new FormMain();
			Ui.Call(f, "btnLogTrunc_Click");
			DMO.dmo.LogGetSize(out file, out after);
			Assert.Contains("（" + after + "MB）", ((Label)Ui.Field(f, "lblLog")).Text);
		}, "Yes");
		Assert.True(after < before);
	}

	[Fact]
	public void ProgressDemoStopsWhenCancelledAndShowsItsSummary()
	{
		Ui.Run(delegate() {
			FormProgress.Progress.ShowDemo();
		}, "取消", "OK");
		Assert.Equal("您刚刚点击了取消按钮，现在将退出。", Ui.Messages[0]);
		Assert.Contains("- 执行结束。成功0项", Report());
		Assert.Equal("确定", ((Button)Ui.Field(FormProgress.Progress, "btnCancel")).Text);
	}
}
