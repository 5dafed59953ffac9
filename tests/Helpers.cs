// 测试辅助：进程内的 SQL Server 替身，和一个专用的界面线程（用计时器回答模态对话框）
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using PelreTec.SQL;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Db
{
	/// <summary>
	/// One server serves every test in the process. Its data lives in a new temporary folder, so
	/// earlier runs cannot clash with it.
	/// </summary>
	private static SqlServer.Server srv;
	/// <summary>
	/// count only grows, naming databases db1, db2 and so on, so each test gets its own database.
	/// </summary>
	private static int count;

	/// <summary>
	/// 替身所在的 "localhost,端口"；第一次使用时在临时目录和空闲端口上启动
	/// </summary>
	public static string Server
	{
		get {
			// The lock keeps two callers from starting two servers. Port 0 lets the system choose
			// a free port, which is read back through Port.
			lock (typeof(Db))
				if (srv == null)
				{
					srv = new SqlServer.Server(Path.Combine(Path.GetTempPath(), "sqlstub-" + Guid.NewGuid().ToString("N")));
					srv.Start(0);
				}
			return "localhost," + srv.Port;
		}
	}
	public static Connection Conn(string db)
	{
		return new Connection(Server, db, "sa", "x");
	}
	/// <summary>
	/// 新建一个数据库，执行给出的语句，返回库名
	/// </summary>
	public static string Create(params string[] sql)
	{
		string db = "db" + (++count);
		// The database is created through master before any statement runs in it. Each statement
		// then runs on its own new connection.
		Conn("master").ExecuteSql("CREATE DATABASE " + db);
		foreach (string s in sql) Conn(db).ExecuteSql(s);
		return db;
	}
	/// <summary>
	/// 按 GO 行分批执行一个脚本文件
	/// </summary>
	public static void Script(string db, string file)
	{
		// Multiline makes ^ and $ match at each line, so a line holding only GO (with optional
		// spaces) splits batches. Blank batches are skipped.
		foreach (string b in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline))
			if (b.Trim() != "") Conn(db).ExecuteSql(b);
	}
	public static string Root(string path)
	{
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		while (!Directory.Exists(Path.Combine(dir, "PelreTec"))) dir = Path.GetDirectoryName(dir);
		return Path.Combine(dir, path);
	}
	/// <summary>
	/// DMO 连到替身上的数据库 db
	/// </summary>
	public static void Use(string db)
	{
		DMO.dmo.ConnectServer(Server, "sa", "x");
		DMO.dmo.ConnectDatabase(db);
	}
}

public static class Ui
{
	private static Form host;
	private static Queue answers = new Queue();
	/// <summary>
	/// 弹出过的消息框的文字
	/// </summary>
	public static ArrayList Messages = new ArrayList();

	/// <summary>
	/// 在界面线程上执行；其间的对话框依次用 Answer 给出的回答应答
	/// </summary>
	public static void Run(MethodInvoker action, params string[] replies)
	{
		lock (typeof(Ui))
			if (host == null)
			{
				ManualResetEvent ready = new ManualResetEvent(false);
				Thread t = new Thread(delegate() {
					host = new Form();
					// Reading Handle creates the window on this thread, which Invoke needs. ready
					// is set only afterwards, so Run never invokes too early.
					IntPtr handle = host.Handle;
					System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
					timer.Interval = 20;
					timer.Tick += new EventHandler(Tick);
					timer.Start();
					ready.Set();
					Application.Run();
				});
				t.IsBackground = true;
				t.SetApartmentState(ApartmentState.STA);
				t.Start();
				ready.WaitOne();
			}
		answers.Clear();
		foreach (string r in replies) answers.Enqueue(r);
		Messages.Clear();
		Exception error = null;
		// Invoke blocks until the action ends. Modal dialogs it opens run nested message loops on
		// this thread, where the timer keeps ticking to answer them.
		host.Invoke(new MethodInvoker(delegate() {
			try { action(); } catch (Exception e) { error = e; }
		}));
		// Rethrowing on the test thread, with the original as the inner exception, lets xunit
		// report the failure.
		if (error != null) throw new Exception(error.Message, error);
		// Every reply must have been used, so a test fails if an expected dialog never appeared.
		Xunit.Assert.Empty(answers);
	}

	public static object Call(object form, string method)
	{
		return form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(form, new object[] { form, EventArgs.Empty });
	}
	public static object Field(object o, string name)
	{
		return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
	}

	/// <summary>
	/// 消息框：按下文字为回答的按钮；文件对话框：把回答填入文件名并确定
	/// </summary>
	private static void Tick(object sender, EventArgs e)
	{
		// The forms are copied first, because a click may close a form and change OpenForms while
		// it is being walked.
		Form[] forms = new Form[Application.OpenForms.Count];
		((ICollection)Application.OpenForms).CopyTo(forms, 0);
		foreach (Form f in forms)
		{
			// "取消"：在进度窗口运行时按下它的取消按钮
			Button cancel = f is PelreTec.Windows.FormProgress ? (Button)Field(f, "btnCancel") : null;
			if (cancel != null && f.Visible && cancel.Enabled && cancel.Text == "取消" && answers.Count > 0 && (string)answers.Peek() == "取消")
			{
				answers.Dequeue();
				cancel.PerformClick();
			}
			string type = f.GetType().Name;
			if (!f.Modal || (type != "MessageBoxForm" && type != "DialogForm")) continue;
			if (type == "MessageBoxForm") Messages.Add(Field(f, "msgbox_text"));
			// A dialog with no reply left is cancelled, so an unexpected box cannot hang the UI
			// thread.
			if (answers.Count == 0)
			{
				f.DialogResult = DialogResult.Cancel;
				continue;
			}
			string reply = (string)answers.Dequeue();
			foreach (Control c in f.Controls)
				if (c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown) c.Text = reply;
			// A file dialog is confirmed by Open or Save whatever the reply says. After one click
			// the tick returns, so each tick answers at most one dialog.
			foreach (Control c in f.Controls)
				if (c is Button && (c.Text == reply || (type == "DialogForm" && (c.Text == "Open" || c.Text == "Save"))))
				{
					((Button)c).PerformClick();
					return;
				}
		}
	}
}
