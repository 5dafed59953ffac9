/*
 * Main window and entry point of the tool. On load the server list is filled. Connect logs on,
 * then fills the database list and the version label, and choosing a database connects to it and
 * shows its log file and size. Export and import open modal forms. Script ordering runs SQLReOrder
 * on a chosen file with the DSN from dmo, and log truncation asks for confirmation first. The
 * handlers share no fields of their own, and every server call goes through the static
 * PelreTec.SQL.DMO.dmo.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace SQLUtility
{
	/// <summary>
	/// FormMain 的摘要说明：连接服务器、选择数据库，并打开各项功能。
	/// </summary>
	public class FormMain : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ComboBox cboServer;
		private System.Windows.Forms.TextBox txtUser;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.ComboBox cboDatabase;
		private System.Windows.Forms.Label lblLog;
		private System.Windows.Forms.Button btnExport;
		private System.Windows.Forms.Button btnImport;
		private System.Windows.Forms.Button btnReOrder;
		private System.Windows.Forms.Button btnLogTrunc;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FormMain()
		{
			// Windows 窗体设计器支持所必需的
			InitializeComponent();
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.cboServer = new System.Windows.Forms.ComboBox();
			this.txtUser = new System.Windows.Forms.TextBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.btnConnect = new System.Windows.Forms.Button();
			this.lblVersion = new System.Windows.Forms.Label();
			this.cboDatabase = new System.Windows.Forms.ComboBox();
			this.lblLog = new System.Windows.Forms.Label();
			this.btnExport = new System.Windows.Forms.Button();
			this.btnImport = new System.Windows.Forms.Button();
			this.btnReOrder = new System.Windows.Forms.Button();
			this.btnLogTrunc = new System.Windows.Forms.Button();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.SuspendLayout();
			// label1
			this.label1.Location = new System.Drawing.Point(16, 19);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(56, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "服务器";
			// cboServer
			this.cboServer.Location = new System.Drawing.Point(80, 16);
			this.cboServer.Name = "cboServer";
			this.cboServer.Size = new System.Drawing.Size(200, 20);
			this.cboServer.TabIndex = 1;
			// label2
			this.label2.Location = new System.Drawing.Point(16, 47);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 16);
			this.label2.TabIndex = 2;
			this.label2.Text = "用户";
			// txtUser
			this.txtUser.Location = new System.Drawing.Point(80, 44);
			this.txtUser.Name = "txtUser";
			this.txtUser.Size = new System.Drawing.Size(120, 21);
			this.txtUser.TabIndex = 3;
			// label3
			this.label3.Location = new System.Drawing.Point(16, 75);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(56, 16);
			this.label3.TabIndex = 4;
			this.label3.Text = "口令";
			// txtPassword
			this.txtPassword.Location = new System.Drawing.Point(80, 72);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(120, 21);
			this.txtPassword.TabIndex = 5;
			// btnConnect
			this.btnConnect.Location = new System.Drawing.Point(205, 71);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.TabIndex = 6;
			this.btnConnect.Text = "连接";
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			// lblVersion
			this.lblVersion.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblVersion.Location = new System.Drawing.Point(16, 102);
			this.lblVersion.Name = "lblVersion";
			this.lblVersion.Size = new System.Drawing.Size(264, 32);
			this.lblVersion.TabIndex = 7;
			// label4
			this.label4.Location = new System.Drawing.Point(16, 143);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(56, 16);
			this.label4.TabIndex = 8;
			this.label4.Text = "数据库";
			// cboDatabase
			this.cboDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboDatabase.Location = new System.Drawing.Point(80, 140);
			this.cboDatabase.Name = "cboDatabase";
			this.cboDatabase.Size = new System.Drawing.Size(200, 20);
			this.cboDatabase.TabIndex = 9;
			this.cboDatabase.SelectedIndexChanged += new System.EventHandler(this.cboDatabase_SelectedIndexChanged);
			// lblLog
			this.lblLog.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblLog.Location = new System.Drawing.Point(16, 168);
			this.lblLog.Name = "lblLog";
			this.lblLog.Size = new System.Drawing.Size(264, 32);
			this.lblLog.TabIndex = 10;
			// btnExport
			this.btnExport.Location = new System.Drawing.Point(16, 208);
			this.btnExport.Name = "btnExport";
			this.btnExport.Size = new System.Drawing.Size(124, 23);
			this.btnExport.TabIndex = 11;
			this.btnExport.Text = "数据导出";
			this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
			// btnImport
			this.btnImport.Location = new System.Drawing.Point(156, 208);
			this.btnImport.Name = "btnImport";
			this.btnImport.Size = new System.Drawing.Size(124, 23);
			this.btnImport.TabIndex = 12;
			this.btnImport.Text = "数据导入";
			this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
			// btnReOrder
			this.btnReOrder.Location = new System.Drawing.Point(16, 240);
			this.btnReOrder.Name = "btnReOrder";
			this.btnReOrder.Size = new System.Drawing.Size(124, 23);
			this.btnReOrder.TabIndex = 13;
			this.btnReOrder.Text = "脚本排序";
			this.btnReOrder.Click += new System.EventHandler(this.btnReOrder_Click);
			// btnLogTrunc
			this.btnLogTrunc.Location = new System.Drawing.Point(156, 240);
			this.btnLogTrunc.Name = "btnLogTrunc";
			this.btnLogTrunc.Size = new System.Drawing.Size(124, 23);
			this.btnLogTrunc.TabIndex = 14;
			this.btnLogTrunc.Text = "截断日志";
			this.btnLogTrunc.Click += new System.EventHandler(this.btnLogTrunc_Click);
			// openFileDialog1
			this.openFileDialog1.DefaultExt = "sql";
			this.openFileDialog1.Filter = "SQLServer 脚本文件|*.sql|所有文件|*.*";
			// FormMain
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(296, 279);
			this.Controls.Add(this.btnLogTrunc);
			this.Controls.Add(this.btnReOrder);
			this.Controls.Add(this.btnImport);
			this.Controls.Add(this.btnExport);
			this.Controls.Add(this.lblLog);
			this.Controls.Add(this.cboDatabase);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.btnConnect);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.txtUser);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.cboServer);
			this.Controls.Add(this.label1);
			this.MaximizeBox = false;
			this.Name = "FormMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "SQLUtility";
			this.Load += new System.EventHandler(this.FormMain_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// 应用程序的主入口点。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// STAThread is required for Windows Forms dialogs such as OpenFileDialog; Run returns
			// when the form closes.
			Application.Run(new FormMain());
		}

		private void FormMain_Load(object sender, System.EventArgs e)
		{
			PelreTec.SQL.DMO.dmo.GetAvailableServers(ref cboServer);
		}

		private void btnConnect_Click(object sender, System.EventArgs e)
		{
			try
			{
				// A failure at any step skips the remaining steps and shows the message, so the
				// database list and the version label may keep earlier values.
				PelreTec.SQL.DMO.dmo.ConnectServer(cboServer.Text, txtUser.Text, txtPassword.Text);
				PelreTec.SQL.DMO.dmo.GetDatabases(ref cboDatabase);
				lblVersion.Text = PelreTec.SQL.DMO.dmo.Version();
			}
			catch (Exception e1)
			{
				PelreTec.SunHelper.Message(e1.Message);
			}
		}

		private void cboDatabase_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Exceptions are not caught here, unlike in btnConnect_Click.
			PelreTec.SQL.DMO.dmo.ConnectDatabase(cboDatabase.Text);
			ShowLog();
		}

		/// <summary>
		/// 显示当前数据库的日志文件和大小
		/// </summary>
		private void ShowLog()
		{
			string file;
			int size;
			// On false the label is emptied, so no earlier database's log stays shown.
			if (PelreTec.SQL.DMO.dmo.LogGetSize(out file, out size))
				lblLog.Text = "日志：" + file + "（" + size + "MB）";
			else
				lblLog.Text = "";
		}

		private void btnExport_Click(object sender, System.EventArgs e)
		{
			new FormExport().ShowDialog(this);
		}

		private void btnImport_Click(object sender, System.EventArgs e)
		{
			new FormImport().ShowDialog(this);
		}

		private void btnReOrder_Click(object sender, System.EventArgs e)
		{
			if (openFileDialog1.ShowDialog(this) != DialogResult.OK) 
			{
				return;
			}
			SQLReOrder reorder = new SQLReOrder();
			reorder.OrderAndSave(openFileDialog1.FileName, PelreTec.SQL.DMO.dmo.DSN);
			// ErrorDetailed is shown after every run, with no check on success.
			PelreTec.SunHelper.Message(reorder.ErrorDetailed);
		}

		private void btnLogTrunc_Click(object sender, System.EventArgs e)
		{
			if (!PelreTec.SunHelper.MessageConfirm("您确定要截断当前数据库的事务日志吗？")) return;
			// Runs only after Yes is chosen; ShowLog then refreshes the label with the new size.
			PelreTec.SQL.DMO.dmo.LogTrunc();
			ShowLog();
		}
	}
}
