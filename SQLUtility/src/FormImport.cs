/*
 * Imports tables from an XML data file into the database and can first count rows that already
 * exist there. On load the user picks a file; its table names fill the checked list and the loaded
 * set is kept in the ds field, which both the import and check buttons read. Import puts the
 * ticked tables in the order given by ReorderTablesByDepends, switches IDENTITY_INSERT on around
 * tables that have an identity column, and runs one INSERT per row, counting successes and
 * failures. The check looks up every row by the table's key columns and counts matches. Both
 * report per table through the shared progress window.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;

namespace SQLUtility
{
	/// <summary>
	/// Form_Import 的摘要说明。
	/// </summary>
	public class FormImport : System.Windows.Forms.Form
	{
		/// <summary>
		/// Data set loaded from the chosen file; replaced on every successful open and read by both
		/// the import and check handlers.
		/// </summary>
		private PelreTec.SQL.DataSet ds;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnImport;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.CheckedListBox chklstImport;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.CheckBox chkImport;
		private System.Windows.Forms.Button button2;
		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FormImport()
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
			this.chkImport = new System.Windows.Forms.CheckBox();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.btnImport = new System.Windows.Forms.Button();
			this.chklstImport = new System.Windows.Forms.CheckedListBox();
			this.label1 = new System.Windows.Forms.Label();
			this.button1 = new System.Windows.Forms.Button();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.button2 = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// chkImport
			this.chkImport.Checked = true;
			this.chkImport.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkImport.Location = new System.Drawing.Point(16, 334);
			this.chkImport.Name = "chkImport";
			this.chkImport.Size = new System.Drawing.Size(48, 24);
			this.chkImport.TabIndex = 7;
			this.chkImport.Text = "全选";
			this.chkImport.CheckedChanged += new System.EventHandler(this.chkImport_CheckedChanged);
			// openFileDialog1
			this.openFileDialog1.DefaultExt = "xml";
			this.openFileDialog1.Filter = "XML文件|*.xml|所有文件|*.*";
			// btnImport
			this.btnImport.Location = new System.Drawing.Point(94, 360);
			this.btnImport.Name = "btnImport";
			this.btnImport.TabIndex = 6;
			this.btnImport.Text = "导入";
			this.btnImport.Click += new System.EventHandler(this.btnImport_Click);
			// chklstImport
			this.chklstImport.CheckOnClick = true;
			this.chklstImport.HorizontalScrollbar = true;
			this.chklstImport.Location = new System.Drawing.Point(16, 40);
			this.chklstImport.Name = "chklstImport";
			this.chklstImport.Size = new System.Drawing.Size(232, 292);
			this.chklstImport.Sorted = true;
			this.chklstImport.TabIndex = 5;
			// label1
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(128, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "请选择要导入数据的表";
			// button1
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(172, 360);
			this.button1.Name = "button1";
			this.button1.TabIndex = 8;
			this.button1.Text = "返回";
			// linkLabel1
			this.linkLabel1.Location = new System.Drawing.Point(168, 16);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(80, 23);
			this.linkLabel1.TabIndex = 9;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "打开数据文件";
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// button2
			this.button2.Location = new System.Drawing.Point(16, 360);
			this.button2.Name = "button2";
			this.button2.TabIndex = 10;
			this.button2.Text = "数据检测";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// FormImport
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.CancelButton = this.button1;
			this.ClientSize = new System.Drawing.Size(264, 397);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.linkLabel1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.chklstImport);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.chkImport);
			this.Controls.Add(this.btnImport);
			this.MaximizeBox = false;
			this.Name = "FormImport";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "数据导入";
			this.Load += new System.EventHandler(this.FormImport_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void LoadDataSet()
		{
			// The previous set is disposed before a new file is loaded, so only one loaded set is
			// held at a time.
			if (ds != null) ds.Dispose();

			ds = new PelreTec.SQL.DataSet(openFileDialog1.FileName);
		}

		private bool OpenFile() 
		{
			if (openFileDialog1.ShowDialog(this) == DialogResult.OK) 
			{
				chklstImport.Items.Clear();
				
				// The first load is used only to list table names and is disposed; the second load
				// leaves ds holding a live set for the later import or check.
				LoadDataSet();
				foreach (DataTable tbl in ds.Data.Tables)
					chklstImport.Items.Add(tbl.TableName);
				ds.Dispose();
							
				// New items take the select-all box's state, which starts checked, so every table
				// is ticked right after a file opens.
				PelreTec.SunHelper.CheckListSet(ref chklstImport, chkImport.Checked);

				LoadDataSet();
				return true;
			}
			return false;
		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			OpenFile();
		}

		private void FormImport_Load(object sender, System.EventArgs e)
		{
			// Cancelling the first file dialog closes the form, since there is no data to work
			// with.
			if (!OpenFile()) this.Close();
		}

		private void chkImport_CheckedChanged(object sender, System.EventArgs e)
		{
			PelreTec.SunHelper.CheckListSet(ref chklstImport, chkImport.Checked);
		}

		private static string QuoteIdentifier(string part)
		{
			// Wraps a name part in brackets and doubles any closing bracket, e.g. a]b becomes
			// [a]]b].
			return "[" + part.Replace("]", "]]") + "]";
		}

		private static string QuoteName(string name)
		{
			// Splits on each dot and strips existing brackets before requoting, so dbo.[Order]
			// becomes [dbo].[Order] and an already quoted name is not quoted twice.
			string[] parts = name.Split('.');
			for (int i = 0; i < parts.Length; i++)
			{
				string p = parts[i];
				if (p.Length >= 2 && p.StartsWith("[") && p.EndsWith("]"))
					p = p.Substring(1, p.Length - 2).Replace("]]", "]");
				parts[i] = QuoteIdentifier(p);
			}
			return string.Join(".", parts);
		}

		public string GenerateInsertSQL(PelreTec.SQL.DataSet ds, string TableName, int row)
		{
			string s = "";
			string v = "";

			// Columns and values are built in the same loop and order, so each value lines up with
			// its column; e.g. a row with two null columns A and B gives INSERT INTO [T] ([A],[B])
			// VALUES(NULL,NULL).
			for (int i = 0; i < ds[TableName].Columns.Count; i++)
			{
				string f = ds[TableName].Columns[i].ColumnName;
				
				s += (s == "" ? "" : ",") + QuoteIdentifier(f);

				string v0;
				
				// Null fields become the literal NULL; other values are formatted by FormatData
				// according to the column's data type.
				if (ds.FieldIsNull(TableName, row, f))
					v0 = "NULL"; 
				else
					v0 = PelreTec.SQL.Connection.FormatData(ds[TableName].Columns[i].DataType, ds.FieldValue(TableName, row, f) );
				
				v += (v == "" ? "" : ",") + v0;
			}

			return "INSERT INTO " + QuoteName(TableName) + " (" + s + ") VALUES(" + v + ")";
		}

		private void btnImport_Click(object sender, System.EventArgs e)
		{
			if (!PelreTec.SunHelper.MessageConfirm("重要提示："
				+ "导入数据前请先做好数据库备份！"
				+ "\r\n\r\n"
				+ "如果目标数据库非空，建议您先进行“数据检测”后再导入，这将有助于在导入前发现某些已经存在的数据。"
				+ "\r\n\r\n"
				+ "您确定现在就要导入数据吗？"
				)) return;

			// 初始化
			PelreTec.SQL.Connection conn = new PelreTec.SQL.Connection(PelreTec.SQL.DMO.dmo.DSN);
			
			// Ticked names are reordered before inserting, while the progress total still uses the
			// ticked count, which matches as long as the reordering keeps the same number of
			// tables.
			ArrayList tableList = new ArrayList(chklstImport.CheckedItems.Count);
			foreach (int i in chklstImport.CheckedIndices) 
				tableList.Add(chklstImport.Items[i].ToString());

			tableList = PelreTec.SQL.DMO.dmo.ReorderTablesByDepends(tableList);

			PelreTec.Windows.FormProgress.Progress.Start(chklstImport.CheckedItems.Count
				, "开始导入", true, true);

			for (int iTable = 0; iTable < tableList.Count; iTable++) // 遍历表
			{
				if (PelreTec.Windows.FormProgress.Progress.Canceled
					&& PelreTec.SunHelper.MessageConfirm("您确定要中止数据导入吗？"))
				{
					PelreTec.Windows.FormProgress.Progress.Stop(true);
					return;
				}

				string tblName = tableList[iTable].ToString();

				PelreTec.Windows.FormProgress.Progress.Status = "正在导入 " + tblName; 

				// An empty string from GetIdentityColumn means the table has no identity column.
				// With IDENTITY_INSERT on, the identity values from the file are inserted as they
				// are.
				bool hasIdentity = (PelreTec.SQL.DMO.dmo.GetIdentityColumn(tblName) != "");
	
				if (hasIdentity) 
					conn.ExecuteSql("SET IDENTITY_INSERT " + QuoteName(tblName) +" ON");

				int rowsInserted = 0;
				int rowsError = 0;

				for (int i = 0; i < ds.TableRowCount(tblName); i++) // 遍历行
				{
					string InsertSql = GenerateInsertSQL(ds, tblName, i);

					try 
					{
						// A row counts as inserted only when ExecuteSql returns exactly 1; any
						// other result counts as an error.
						if (conn.ExecuteSql(InsertSql) == 1) 
							rowsInserted ++;
						else 
							rowsError ++;
					}
					catch (Exception e1) 
					{
						rowsError ++;
						
						// If the user stops after an error, IDENTITY_INSERT is turned off before
						// returning. If the user goes on, it is issued ON again before the next
						// row.
						if (!PelreTec.SunHelper.MessageConfirm(tblName + " 出现异常，详细信息如下："
							+ "\r\n\r\n"
							+ e1.Message
							+ "\r\n\r\n"
							+ "您是否仍要继续导入其他数据？"
							)) 
						{
							if (hasIdentity) 
								conn.ExecuteSql("SET IDENTITY_INSERT " + QuoteName(tblName) +" OFF");
							PelreTec.Windows.FormProgress.Progress.Stop(true);
							return;
						} 
						else 
						{
							if (hasIdentity) 
								conn.ExecuteSql("SET IDENTITY_INSERT " + QuoteName(tblName) +" ON");
						}
					}
				}

				// SQL Server allows IDENTITY_INSERT ON for only one table at a time in a session,
				// so it is switched off before the next table is started.
				if (hasIdentity) 
					conn.ExecuteSql("SET IDENTITY_INSERT " + QuoteName(tblName) +" OFF");


				// A table counts as a success only when every row was inserted; one failed row
				// marks the whole table as an error.
				if (rowsError == 0) 
				{
					PelreTec.Windows.FormProgress.Progress.CountSucc ++;
					PelreTec.Windows.FormProgress.Progress.Report(
						tblName + " 共" + ds.TableRowCount(tblName) + "条，" +
						"成功导入" + rowsInserted + "条"
						);
				} 
				else 
				{
					PelreTec.Windows.FormProgress.Progress.CountError ++;
					PelreTec.Windows.FormProgress.Progress.Report(
						tblName + " <<共" + ds.TableRowCount(tblName) + "条，" +
						"成功导入" + rowsInserted + "条，"+
						"另有" + rowsError + "条无法导入>>"
						);
				}

				PelreTec.Windows.FormProgress.Progress.Pos++;
			}
			
			PelreTec.Windows.FormProgress.Progress.Stop(true);
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			// 初始化
			PelreTec.SQL.Connection conn = new PelreTec.SQL.Connection(PelreTec.SQL.DMO.dmo.DSN);
			
			PelreTec.Windows.FormProgress.Progress.Start(chklstImport.CheckedItems.Count
				, "开始检测", true, true);

			// The check walks the ticked tables in list order, not in dependency order, since it
			// only reads.
			foreach (int iTable in chklstImport.CheckedIndices) // 遍历表
			{
				if (PelreTec.Windows.FormProgress.Progress.Canceled
					&& PelreTec.SunHelper.MessageConfirm("您确定要中止数据检测吗？"))
				{
					PelreTec.Windows.FormProgress.Progress.Stop(true);
					return;
				}

				string tblName = chklstImport.Items[iTable].ToString();
				PelreTec.Windows.FormProgress.Progress.Status = "正在检测 " + tblName; 

				// For keys Id and Code, each row yields SELECT 1 AS ok FROM [T] WHERE [Id]=… AND
				// [Code]=…, with the values taken from the file by key column name.
				ArrayList keys = PelreTec.SQL.DMO.dmo.GetTableKeyColumns(tblName);
				
				if (keys.Count > 0) 
				{
					int nDupCount = 0;

					for (int i = 0; i < ds.TableRowCount(tblName); i++) 
					{
						string sql = "SELECT 1 AS ok FROM " + QuoteName(tblName) + " WHERE ";

						for (int j = 0; j < keys.Count; j++) 
						{
							string col = keys[j].ToString();
							
							sql += (j > 0 ? " AND " : "") 
								+ QuoteIdentifier(col) + "=" 
								+ PelreTec.SQL.Connection.FormatData(ds[tblName].Columns[col].DataType, ds.FieldValue(tblName, i, col) );
						}

						// The ok value from RecordValue is added to the count, with 0 passed as
						// the default, so each row already in the database adds 1.
						nDupCount += (int) conn.RecordValue(sql, "ok", 0);
					}

					if (nDupCount == 0) 
					{
						PelreTec.Windows.FormProgress.Progress.CountSucc ++;
						PelreTec.Windows.FormProgress.Progress.Report(
							tblName + " 检测通过，在目标数据库中没有重复数据"
							);
					} 
					else 
					{
						PelreTec.Windows.FormProgress.Progress.CountError ++;
						PelreTec.Windows.FormProgress.Progress.Report(
							tblName + " <<共" + ds.TableRowCount(tblName) + "条数据中有"
							+ nDupCount + "条已存在>>"
							);
					}
				} 
				else 
				{
					// Tables without key columns are counted as passed, and no queries are run for
					// them.
					PelreTec.Windows.FormProgress.Progress.CountPassed ++;
					PelreTec.Windows.FormProgress.Progress.Report(tblName + " 没有主键，不需要进行检测");
				}
				
				PelreTec.Windows.FormProgress.Progress.Pos++;
			}

			PelreTec.Windows.FormProgress.Progress.Stop(true);
		}

	}
}
