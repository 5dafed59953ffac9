/*
 * Static helpers with no shared state: substring and duration formatting that tolerate
 * out-of-range input, Windows Forms message and confirm boxes, file size, BOM-based encoding
 * detection that feeds line reading, and GZip over streams. FileReadLine asks FileGetEncoding for
 * the decoder before reading, and both GZip methods move their data through the same 4 KB
 * StreamCopy loop.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.GZip;

namespace PelreTec
{
	/// <summary>
	/// 通用辅助函数（字符串、文件、对话框、流压缩）
	/// </summary>
	public class SunHelper
	{
		// 字符串 ***************************************************************
		/// <summary>
		/// 取出 s 中从 start 开始的 len 个字符；超出 s 的部分不取，全部超出时返回 ""
		/// </summary>
		public static string StringCopy(string s, int start, int len)
		{
			if (s == null) return "";
			// end is taken before start is clamped, so a negative start shortens the result:
			// ("abcdef", -2, 4) gives end 2, start 0, and returns "ab".
			int end = start + len;
			if (start < 0) start = 0;
			if (end > s.Length) end = s.Length;
			// Covers len <= 0 and a start at or past the end: start 10 on six characters gives end
			// 6 <= 10, so the result is empty.
			if (end <= start) return "";
			return s.Substring(start, end - start);
		}
		/// <summary>
		/// 毫秒数转为 "hh:mm:ss"，bMillisecond 为 true 时再加 ".fff"
		/// </summary>
		public static string MillisecondToString(long ms, bool bMillisecond)
		{
			TimeSpan ts = TimeSpan.FromMilliseconds(ms);
			// TotalHours is used, so hours go past 23: 90,061,000 ms gives "25:01:01".
			string s = string.Format("{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
			if (bMillisecond) s += string.Format(".{0:000}", ts.Milliseconds);
			return s;
		}
		// **********************************************************************


		// 对话框 ***************************************************************
		public static void Message(string text)
		{
			MessageBox.Show(text, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		/// <summary>
		/// 是/否确认框，选“是”返回 true
		/// </summary>
		public static bool MessageConfirm(string text)
		{
			return MessageBox.Show(text, "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}
		/// <summary>
		/// 全选或全不选列表中的项目
		/// </summary>
		public static void CheckListSet(ref CheckedListBox list, bool bChecked)
		{
			for (int i = 0; i < list.Items.Count; i++)
				list.SetItemChecked(i, bChecked);
		}
		// **********************************************************************


		// 文件 *****************************************************************
		/// <summary>
		/// 文件大小，sUnit 为 "K" 时以KB计（不足1KB按1KB），否则以字节计
		/// </summary>
		public static long FileSize(string file, string sUnit)
		{
			long size = new FileInfo(file).Length;
			// Rounds up: 1 to 1024 bytes give 1, 1025 gives 2 and an empty file gives 0. Any other
			// sUnit, lowercase "k" included, returns bytes.
			if (sUnit == "K") return (size + 1023) / 1024;
			return size;
		}
		/// <summary>
		/// 根据文件头的BOM判断编码，没有BOM时为系统默认编码
		/// </summary>
		public static Encoding FileGetEncoding(string file)
		{
			byte[] bom = new byte[3];
			int n;
			using (FileStream fs = File.OpenRead(file)) n = fs.Read(bom, 0, 3);
			if (n >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) return Encoding.UTF8;
			if (n >= 2 && bom[0] == 0xFF && bom[1] == 0xFE) return Encoding.Unicode;
			if (n >= 2 && bom[0] == 0xFE && bom[1] == 0xFF) return Encoding.BigEndianUnicode;
			// Files without a BOM, UTF-8 ones included, are decoded with the system default code
			// page.
			return Encoding.Default;
		}
		/// <summary>
		/// 按文件的编码读出所有行，失败时返回 false 并给出错误信息
		/// </summary>
		public static bool FileReadLine(string file, ref string[] lines, ref string error)
		{
			try
			{
				// ReadAllLines still honours any BOM it finds, so the chosen encoding matters
				// mainly for files without one.
				lines = File.ReadAllLines(file, FileGetEncoding(file));
				return true;
			}
			catch (Exception e)
			{
				error = e.Message;
				return false;
			}
		}
		/// <summary>
		/// 读出文件的全部字节，返回字节数，失败时返回 -1
		/// </summary>
		public static int FileReadData(string file, ref byte[] data)
		{
			try
			{
				data = File.ReadAllBytes(file);
				return data.Length;
			}
			catch (Exception)
			{
				// Any exception maps to -1, and data keeps its old value; an empty file returns 0,
				// not -1.
				return -1;
			}
		}
		/// <summary>
		/// 配置文件 appSettings 中的值，没有时为 ""
		/// </summary>
		public static string AppSetting(string name)
		{
			string s = System.Configuration.ConfigurationSettings.AppSettings[name];
			return s == null ? "" : s;
		}
		// **********************************************************************


		// 流 *******************************************************************
		// 以下三个函数都把 src 的内容写入 dst，dst 保持打开
		public static void GZipCompress(Stream src, Stream dst)
		{
			GZipOutputStream zip = new GZipOutputStream(dst);
			StreamCopy(src, zip);
			// Finish writes the GZip trailer without closing the wrapper, so dst stays open.
			// Without it the output is cut short.
			zip.Finish();
		}
		public static void GZipDeCompress(Stream src, Stream dst)
		{
			StreamCopy(new GZipInputStream(src), dst);
		}
		public static void StreamCopy(Stream src, Stream dst)
		{
			byte[] buff = new byte[4096];
			int n;
			// A 10,000-byte source is written as 4096, 4096 and 1808 bytes.
			while ((n = src.Read(buff, 0, buff.Length)) > 0)
				dst.Write(buff, 0, n);
		}
		// **********************************************************************
	}
}
