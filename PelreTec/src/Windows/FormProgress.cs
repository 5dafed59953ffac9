/*
 * Shows one shared progress window for a long task that runs on the UI thread. Start sets the
 * range, message, cancel and report modes, resets the counters and start time, and shows the
 * window. The caller's loop then sets Pos, Status and Report, and each of these pumps messages so
 * the window repaints and Cancel clicks get through. The loop polls Canceled, and Stop either
 * hides the window or shows a summary and waits for the user to press the button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Threading;
using System.Web;

namespace PelreTec.Windows {
	/// <summary>
	/// FormProgress 的摘要说明。
	/// </summary>
	public class FormProgress : System.Windows.Forms.Form {
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Panel pnlStatus;
		private System.Windows.Forms.Panel pnlReport;
		private System.Windows.Forms.Panel pnlProgress;
		private System.Windows.Forms.Label lblMin;
		private System.Windows.Forms.Label lblMax;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.RichTextBox mmoReport;
		private System.Windows.Forms.Label lblPos;
		private System.Windows.Forms.Label lblTimeUsed;
		private System.Windows.Forms.Label lblTimeLeft;
		private System.Windows.Forms.ProgressBar pbProgress;
		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// 静态变量，用于在整个程序运行过程中访问此窗口的方法。
		/// </summary>
		private static FormProgress _Progress = null;

		/// <summary>
		/// Lower bound of the bar, so positions are 1-based and a freshly started bar at Minimum
		/// reads 0%.
		/// </summary>
		private const int PROGRESS_MIN = 1;
		private bool FAllowCancel;                  // 是否允许用户终止运行
		private bool FReportMode;                   // 是否显示报告
		private bool FCanceled;                     // 用户是否按过取消按钮
		/// <summary>
		/// DateTime ticks (100 ns units), set by Start; ShowState measures elapsed time from here.
		/// </summary>
		private long FtsStart;                      // 程序开始的时间
		private long FtsLast;                       // 程序最后一次设置时间
		/// <summary>
		/// Start resets these three to zero, and Stop(true) reads them to build its summary.
		/// </summary>
		public int CountSucc;                       // 为外部方便，此项中记录处理成功的项目数量
		public int CountError;                      // 为外部方便，此项中记录处理失败的项目数量
		public int CountPassed;                  // 为外部方便，此项中记录跳过的项目数量

		public FormProgress(){
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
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
		private void InitializeComponent() {
			this.pnlStatus = new System.Windows.Forms.Panel();
			this.lblStatus = new System.Windows.Forms.Label();
			this.pnlReport = new System.Windows.Forms.Panel();
			this.mmoReport = new System.Windows.Forms.RichTextBox();
			this.pnlProgress = new System.Windows.Forms.Panel();
			this.lblTimeLeft = new System.Windows.Forms.Label();
			this.lblTimeUsed = new System.Windows.Forms.Label();
			this.lblPos = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.lblMax = new System.Windows.Forms.Label();
			this.pbProgress = new System.Windows.Forms.ProgressBar();
			this.lblMin = new System.Windows.Forms.Label();
			this.pnlStatus.SuspendLayout();
			this.pnlReport.SuspendLayout();
			this.pnlProgress.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlStatus
			// 
			this.pnlStatus.Controls.Add(this.lblStatus);
			this.pnlStatus.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlStatus.Location = new System.Drawing.Point(0, 0);
			this.pnlStatus.Name = "pnlStatus";
			this.pnlStatus.Size = new System.Drawing.Size(472, 30);
			this.pnlStatus.TabIndex = 2;
			// 
			// lblStatus
			// 
			this.lblStatus.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblStatus.Location = new System.Drawing.Point(10, 12);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(446, 16);
			this.lblStatus.TabIndex = 1;
			this.lblStatus.Text = "lblStatus";
			// 
			// pnlReport
			// 
			this.pnlReport.Controls.Add(this.mmoReport);
			this.pnlReport.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlReport.Location = new System.Drawing.Point(0, 30);
			this.pnlReport.Name = "pnlReport";
			this.pnlReport.Size = new System.Drawing.Size(472, 180);
			this.pnlReport.TabIndex = 3;
			// 
			// mmoReport
			// 
			this.mmoReport.Location = new System.Drawing.Point(12, 6);
			this.mmoReport.Name = "mmoReport";
			this.mmoReport.ReadOnly = true;
			this.mmoReport.Size = new System.Drawing.Size(448, 168);
			this.mmoReport.TabIndex = 2;
			this.mmoReport.Text = "rtbReport";
			// 
			// pnlProgress
			// 
			this.pnlProgress.Controls.Add(this.lblTimeLeft);
			this.pnlProgress.Controls.Add(this.lblTimeUsed);
			this.pnlProgress.Controls.Add(this.lblPos);
			this.pnlProgress.Controls.Add(this.btnCancel);
			this.pnlProgress.Controls.Add(this.label2);
			this.pnlProgress.Controls.Add(this.label1);
			this.pnlProgress.Controls.Add(this.lblMax);
			this.pnlProgress.Controls.Add(this.pbProgress);
			this.pnlProgress.Controls.Add(this.lblMin);
			this.pnlProgress.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pnlProgress.Location = new System.Drawing.Point(0, 210);
			this.pnlProgress.Name = "pnlProgress";
			this.pnlProgress.Size = new System.Drawing.Size(472, 55);
			this.pnlProgress.TabIndex = 4;
			// 
			// lblTimeLeft
			// 
			this.lblTimeLeft.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblTimeLeft.Location = new System.Drawing.Point(276, 8);
			this.lblTimeLeft.Name = "lblTimeLeft";
			this.lblTimeLeft.Size = new System.Drawing.Size(60, 16);
			this.lblTimeLeft.TabIndex = 8;
			this.lblTimeLeft.Text = "00:00:00";
			// 
			// lblTimeUsed
			// 
			this.lblTimeUsed.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblTimeUsed.Location = new System.Drawing.Point(155, 8);
			this.lblTimeUsed.Name = "lblTimeUsed";
			this.lblTimeUsed.Size = new System.Drawing.Size(60, 16);
			this.lblTimeUsed.TabIndex = 7;
			this.lblTimeUsed.Text = "00:00:00";
			// 
			// lblPos
			// 
			this.lblPos.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblPos.Location = new System.Drawing.Point(56, 8);
			this.lblPos.Name = "lblPos";
			this.lblPos.Size = new System.Drawing.Size(32, 16);
			this.lblPos.TabIndex = 6;
			this.lblPos.Text = "100%";
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(405, 21);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(55, 23);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "取消";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(224, 8);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(56, 16);
			this.label2.TabIndex = 4;
			this.label2.Text = "预计剩余";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(104, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(56, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "已用时间";
			// 
			// lblMax
			// 
			this.lblMax.Location = new System.Drawing.Point(352, 8);
			this.lblMax.Name = "lblMax";
			this.lblMax.Size = new System.Drawing.Size(48, 16);
			this.lblMax.TabIndex = 2;
			this.lblMax.Text = "lblMax";
			this.lblMax.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// pbProgress
			// 
			this.pbProgress.Location = new System.Drawing.Point(14, 25);
			this.pbProgress.Name = "pbProgress";
			this.pbProgress.Size = new System.Drawing.Size(386, 16);
			this.pbProgress.TabIndex = 1;
			// 
			// lblMin
			// 
			this.lblMin.Location = new System.Drawing.Point(14, 8);
			this.lblMin.Name = "lblMin";
			this.lblMin.Size = new System.Drawing.Size(42, 16);
			this.lblMin.TabIndex = 0;
			this.lblMin.Text = "lblMin";
			// 
			// FormProgress
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(472, 265);
			this.ControlBox = false;
			this.Controls.Add(this.pnlProgress);
			this.Controls.Add(this.pnlReport);
			this.Controls.Add(this.pnlStatus);
			this.MaximizeBox = false;
			this.Name = "FormProgress";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "请稍候...";
			this.pnlStatus.ResumeLayout(false);
			this.pnlReport.ResumeLayout(false);
			this.pnlProgress.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The button doubles as a confirm button, and its text alone picks the behaviour.
		/// Otherwise a click only raises the flag, which the running loop must poll through
		/// Canceled.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e) {
			if(btnCancel.Text == "确定") {
				Hide();
				return;
			}
			//
			// 放弃的动作要由程序员自己编写，因为不知道具体需要清理什么
			//
			if(FAllowCancel) {
				FCanceled = true;
			}
		}

		/// <summary>
		/// 全局共用的进度窗口，首次访问时创建。
		/// </summary>
		public static FormProgress Progress {
			// Created on first access and reused by every later Start, so all callers share one
			// window and one set of counters.
			get {
				if(_Progress == null) {
					_Progress = new FormProgress();
				}
				return _Progress;
			}
		}

		/// <summary>
		/// 对象是否被用户点击了放弃按钮。
		/// 这个属性会自动重设放弃状态
		/// </summary>
		public bool Canceled {
			// Reading clears the flag, so a second read returns false; read it once per loop step
			// and keep the value.
			get {
				bool b = FCanceled;
				FCanceled = false;          // 自动重设放弃状态
				return b;
			}
		}

		/// <summary>
		/// 设置进度条位置
		/// </summary>
		/// <value>从1开始</value>
		public int Pos {
			// Out-of-range values are clamped instead of thrown. After Start(10, ...) the range is
			// 1..10, so Pos = 0 shows 1 and Pos = 15 shows 10.
			set {
				if(value > pbProgress.Maximum) {
					pbProgress.Value = pbProgress.Maximum;
				} else if(value < pbProgress.Minimum) {
					pbProgress.Value = pbProgress.Minimum;
				} else {
					pbProgress.Value = value;
				}
				ShowState();
				Application.DoEvents();
			}
			get {
				return pbProgress.Value;
			}
		}

		/// <summary>
		/// Write-only; DoEvents lets the new text paint before the caller's loop continues.
		/// </summary>
		public string Status {
			set {
				lblStatus.Text = value;
				Application.DoEvents();
			}
		}

		/// <summary>
		/// 在进度条下显示状态（耗时、进度等）
		/// </summary>
		private void ShowState() {
			// Percent is integer division. With range 1..250 and Value 126, iCount = 249 and iPos
			// = 125, so 12500 / 249 gives 50%.
			int iCount = pbProgress.Maximum - pbProgress.Minimum;           // 总数量，避免除数为0
			if(iCount <= 0) {
				iCount = 1;
			}
			int iPos = pbProgress.Value - pbProgress.Minimum;               // 当前位置，避免负数
			lblMin.Text = pbProgress.Minimum.ToString();
			lblMax.Text = pbProgress.Maximum.ToString();
			lblPos.Text = Convert.ToString(iPos * 100 / iCount) + "%";

			FtsLast = System.DateTime.Now.Ticks;
			long tsLeft = 0;                                                // 剩余时间
			long tsUsed = 0;                                                // 已用时间
			// Linear estimate: remaining = used * items left / items done. For 10000 ms used,
			// Maximum 250 and Value 126, that is 10000 * 124 / 125 = 9920 ms.
			if(iPos > 0) {                                                  // 至少要进行过一次，否则不好得出时间
				tsUsed = (FtsLast - FtsStart) / TimeSpan.TicksPerMillisecond;         // 已经花费的时间
				tsLeft = tsUsed * (pbProgress.Maximum - pbProgress.Value) / iPos;
			}
			lblTimeUsed.Text = SunHelper.MillisecondToString(tsUsed, false);
			lblTimeLeft.Text = SunHelper.MillisecondToString(tsLeft, false);
		}

		/// <summary>
		/// 初始化进度条
		/// </summary>
		/// <param name="iCount">总共要执行的数量</param>
		/// <param name="sMessage">提示文字</param>
		public void Start(int iCount, string sMessage) {
			Start(iCount, sMessage, false, false);
		}

		/// <summary>
		/// 初始化进度条
		/// </summary>
		/// <param name="iCount">总共要执行的数量</param>
		/// <param name="sMessage">提示文字</param>
		/// <param name="bAllowCancel">是否允许取消</param>
		/// <param name="bReportMode">是否显示报告</param>
		public void Start(int iCount, string sMessage, bool bAllowCancel, bool bReportMode) {
			// 显示进度条
			pnlProgress.Visible = true;

			// 设置范围
			pbProgress.Minimum = PROGRESS_MIN;
			// A count below 1 gives the range 1..1, which ShowState reports as 0%.
			if(PROGRESS_MIN > iCount) {
				pbProgress.Maximum = PROGRESS_MIN;
			} else {
				pbProgress.Maximum = iCount;
			}
			pbProgress.Value = pbProgress.Minimum;

			// 设置提示语
			lblStatus.Text = sMessage;

			// 取消设置
			FAllowCancel = bAllowCancel;
			FCanceled = false;
			btnCancel.Enabled = FAllowCancel;
			// Without cancel the button reads "确定" but stays disabled until Stop(true) enables it.
			btnCancel.Text = (FAllowCancel) ? "取消" : "确定";

			// 报告设置
			FReportMode = bReportMode;
			pnlReport.Visible = FReportMode;
			if(FReportMode) {
				// The form height is the sum of the visible panels, so hiding the report panel
				// also shrinks the window.
				ClientSize = new Size(ClientSize.Width, pnlStatus.Height + pnlProgress.Height + pnlReport.Height);
			} else {
				ClientSize = new Size(ClientSize.Width, pnlStatus.Height + pnlProgress.Height);
			}
			mmoReport.Text = "";

			// Must be set before the first ShowState, or used and remaining times would be
			// measured from a stale start.
			FtsStart = System.DateTime.Now.Ticks;
			FtsLast = FtsStart;
			Report("开始");
			Report("");

			// 计数设置
			CountSucc = 0;
			CountError = 0;
			CountPassed = 0;

			// Labels are filled before Show, so the window first appears at 0% with zero elapsed
			// time.
			ShowState();
			CenterToScreen();
			Show();
			Application.DoEvents();
		}

		public void Stop() {
			Stop(false);
		}

		/// <summary>
		/// 完成了。
		/// </summary>
		public void Stop(bool bUserConfirm) {
			// Without confirmation no summary is written and the counters are simply left as they
			// are.
			if(!bUserConfirm) {										// 没有要求用户确认的情况下
				Hide();													// 直接关闭即可
				return;
			}
			// For CountSucc 8, CountError 2 and CountPassed 0 this gives "执行结束。成功8项，发生了2个错误".
			string s = "执行结束。成功" + CountSucc + "项";
			if(CountError > 0) {
				s += "，发生了" + CountError + "个错误";
			}
			if(CountPassed > 0) {
				s += "，另有" + CountPassed + "项被跳过";
			}
			Status = s;
			Report("");
			Report(s);
			// The window stays open, and the click handler hides it when the user presses this
			// button.
			btnCancel.Text = "确定";
			btnCancel.Enabled = true;
		}

		/// <summary>
		/// 向报告区域中增加一项报告文字
		/// </summary>
		/// <param name="sReport">报告文字</param>
		public void Report(string sReport) {
			Report(sReport, false);
		}

		public void Report(string sReport, bool bWithTime) {
			if(bWithTime) {
				// Timed lines use the local long time format, untimed ones a "- " prefix, and
				// every line ends with CRLF.
				sReport = System.DateTime.Now.ToLongTimeString() + " " + sReport;
			} else {
				sReport = "- " + sReport;
			}
			mmoReport.AppendText(sReport + "\r\n");
			Application.DoEvents();
		}

		/// <summary>
		/// 显示进度条演示
		/// </summary>
		public void ShowDemo() {
			// Pos starts at 1, so 250 increments reach the clamp at 250 after 249 steps.
			int iCount = 250;
			Start(iCount, "进度条演示");

			for(int i = 1; i <= iCount; i++) {
				this.Pos += 1;
				System.Threading.Thread.Sleep(50);
			}

			Stop();

			Start(iCount, "进度条演示（完全功能）", true, true);
			for(int i = 1; i <= iCount; i++) {
				// Checked every step, and the read also clears the flag.
				if(Canceled == true) {
					SunHelper.Message("您刚刚点击了取消按钮，现在将退出。");
					break;
				}
				this.Pos += 1;
				Report(Pos.ToString());
				System.Threading.Thread.Sleep(50);
			}
			this.Stop(true);
		}
	}
}
