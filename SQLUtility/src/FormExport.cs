/*
 * Lists database tables in a checked list, reads each ticked table into one shared data set and
 * saves that set as a single XML file. The list is filled by GetTables, using the state of the
 * checkbox beside it, and is refilled whenever that box changes. Export runs one SELECT per ticked
 * table, drops tables that return no rows, then writes the file once after the loop. Each step is
 * reported through the shared progress window, which is started before the loop and stopped at the
 * end or on a confirmed cancel.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;

namespace SQLUtility
{
	/// <summary>
	/// Form_Export 的摘要说明。
	/// </summary>
	public class FormExport : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnExport;
		private System.Windows.Forms.CheckedListBox chklstExport;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.CheckBox chkExport;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.CheckBox chkUserOnly;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		public FormExport()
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
			this.chklstExport = new System.Windows.Forms.CheckedListBox();
			this.btnExport = new System.Windows.Forms.Button();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.chkExport = new System.Windows.Forms.CheckBox();
			this.button1 = new System.Windows.Forms.Button();
			this.chkUserOnly = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// label1
			this.label1.Location = new System.Drawing.Point(16, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(128, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "请选择要导出数据的表";
			// chklstExport
			this.chklstExport.CheckOnClick = true;
			this.chklstExport.HorizontalScrollbar = true;
			this.chklstExport.Location = new System.Drawing.Point(16, 40);
			this.chklstExport.Name = "chklstExport";
			this.chklstExport.Size = new System.Drawing.Size(232, 276);
			this.chklstExport.Sorted = true;
			this.chklstExport.TabIndex = 1;
			// btnExport
			this.btnExport.Location = new System.Drawing.Point(84, 360);
			this.btnExport.Name = "btnExport";
			this.btnExport.TabIndex = 2;
			this.btnExport.Text = "导出";
			this.btnExport.Click += new System.EventHandler(this.btnExport_Click);
			// saveFileDialog1
			this.saveFileDialog1.Filter = "XML文件|*.xml|所有文件|*.*";
			// openFileDialog1
			this.openFileDialog1.DefaultExt = "sql";
			this.openFileDialog1.Filter = "SQLServer 脚本文件|*.sql|所有文件|*.*";
			// chkExport
			this.chkExport.Location = new System.Drawing.Point(16, 360);
			this.chkExport.Name = "chkExport";
			this.chkExport.Size = new System.Drawing.Size(56, 24);
			this.chkExport.TabIndex = 3;
			this.chkExport.Text = "全选";
			this.chkExport.CheckedChanged += new System.EventHandler(this.chkExport_CheckedChanged);
			// button1
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(172, 360);
			this.button1.Name = "button1";
			this.button1.TabIndex = 4;
			this.button1.Text = "返回";
			// chkUserOnly
			this.chkUserOnly.Checked = true;
			this.chkUserOnly.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkUserOnly.Location = new System.Drawing.Point(184, 11);
			this.chkUserOnly.Name = "chkUserOnly";
			this.chkUserOnly.Size = new System.Drawing.Size(80, 24);
			this.chkUserOnly.TabIndex = 5;
			this.chkUserOnly.Text = "仅用户表";
			this.chkUserOnly.CheckedChanged += new System.EventHandler(this.chkUserOnly_CheckedChanged);
			// label2
			this.label2.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.label2.Location = new System.Drawing.Point(14, 324);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(240, 16);
			this.label2.TabIndex = 6;
			this.label2.Text = "提示：本功能为中小数据量应用设计。";
			// label3
			this.label3.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.label3.Location = new System.Drawing.Point(50, 340);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(204, 16);
			this.label3.TabIndex = 7;
			this.label3.Text = "大数据量需要导出时请直接进行备份。";
			// FormExport
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.CancelButton = this.button1;
			this.ClientSize = new System.Drawing.Size(264, 397);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.chkUserOnly);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.chkExport);
			this.Controls.Add(this.btnExport);
			this.Controls.Add(this.chklstExport);
			this.Controls.Add(this.label1);
			this.MaximizeBox = false;
			this.Name = "FormExport";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "数据导出";
			this.Load += new System.EventHandler(this.FormExport_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void FormExport_Load(object sender, System.EventArgs e)
		{
			LoadTables();
		}

		private void chkExport_CheckedChanged(object sender, System.EventArgs e)
		{
			// Applies the select-all box's new state to every item in the table list.
			PelreTec.SunHelper.CheckListSet(ref chklstExport, chkExport.Checked);
		}

		private void btnExport_Click(object sender, System.EventArgs e)
		{
			// Returning here on a cancelled save dialog means no connection, data set or progress
			// window has been created yet.
			if (saveFileDialog1.ShowDialog(this) != DialogResult.OK) 
			{
				return;
			}
			
			PelreTec.SQL.Connection conn = new PelreTec.SQL.Connection(PelreTec.SQL.DMO.dmo.DSN);
			PelreTec.SQL.DataSet ds = new PelreTec.SQL.DataSet();

			// The progress total is the number of ticked tables, and Pos advances once per table,
			// so it reaches that total after the last table.
			PelreTec.Windows.FormProgress.Progress.Start(chklstExport.CheckedItems.Count
				, "开始导出数据", true, true);

			foreach (int i in chklstExport.CheckedIndices) 
			{
				// A cancel takes effect only once the user confirms it; the data set is then
				// discarded and no file is written.
				if (PelreTec.Windows.FormProgress.Progress.Canceled
					&& PelreTec.SunHelper.MessageConfirm("您确定要取消数据导出吗？"))
				{
					PelreTec.Windows.FormProgress.Progress.Stop();
					ds.Dispose();
					return;
				}

				string tbl = chklstExport.Items[i].ToString();

				PelreTec.Windows.FormProgress.Progress.Status = "正在导出 " + tbl + " 数据"; 

				// Loads the table under its own name into the shared ds, so all tables pile up in
				// one set; the column list comes from GetColumnsWithoutComputed rather than SELECT
				// *.
				conn.GetDataSet("SELECT " + conn.GetColumnsWithoutComputed(tbl) + " FROM " + tbl, tbl, ref ds);

				// Empty tables are counted as passed and removed from the set, so the XML file
				// holds only tables that have rows.
				if (ds.TableRowCount(tbl) <= 0)
				{
					PelreTec.Windows.FormProgress.Progress.Report(tbl + " <<没有数据>>");
					PelreTec.Windows.FormProgress.Progress.CountPassed++;
					ds.Data.Tables.Remove(tbl);
				}
				else 
				{
					PelreTec.Windows.FormProgress.Progress.Report(
						tbl + " 导出" + ds.TableRowCount(tbl) + "条数据"
						);
					PelreTec.Windows.FormProgress.Progress.CountSucc++;
				}

				PelreTec.Windows.FormProgress.Progress.Pos++;
			}

			PelreTec.Windows.FormProgress.Progress.Status = "正在保存数据";

			// All tables go into the file in one write, after every table has been read into
			// memory.
			ds.XmlWrite(saveFileDialog1.FileName);
			ds.Dispose();

			PelreTec.Windows.FormProgress.Progress.Report("数据成功保存到："
				+ saveFileDialog1.FileName + "（" + PelreTec.SunHelper.FileSize(saveFileDialog1.FileName, "K")
				+ "KB）");
			
			PelreTec.Windows.FormProgress.Progress.Stop(true);
		}

		private void LoadTables()
		{
			// The control is passed by ref so GetTables can fill the list directly.
			PelreTec.SQL.DMO.dmo.GetTables(chkUserOnly.Checked, ref chklstExport);
		}

		private void chkUserOnly_CheckedChanged(object sender, System.EventArgs e)
		{
			LoadTables();
		}
	}
}
