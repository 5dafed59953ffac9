/*
 * An application exception that puts its error code in front of the message, keeps an optional
 * source and code, and can write itself to the trace when it is created. The full constructor
 * builds "(Code=n) message", sets Source from the source object's ToString and calls TraceLog when
 * bLog is true. The shorter constructors pass on to it with a null source, code 0 or no inner
 * exception. TraceLog writes only when the static GlobalSwitch is not Off, using FormatExceptions.
 * That method walks the inner-exception chain and calls FormatException for each exception's type,
 * message and stack frames.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace PelreTec.Framework
{
	/// <summary>
	/// 自定义的异常类
	/// 用法：先定义错误编号，然后需要使用能够自动记录调试信息的异常时
	///       使用throw new SunException(......)进行调用
	/// </summary>
	public class SunException : ApplicationException
	{
		// 成员 *************************************************************
		/// <summary>
		/// 保存的错误编号
		/// </summary>
		private int m_nCode;
		// 属性 -------------------------------------------------------------
		/// <summary>
		/// 错误编号
		/// </summary>
		public int Code 
		{
			get {
				return m_nCode;
			}
			set {
				m_nCode = value;
			}
		}
		// ******************************************************************


		// 私有静态成员 *********************************************************
		/// <summary>
		/// 全局开关
		/// </summary>
		private static TraceSwitch GlobalSwitch = new TraceSwitch("GlobalSwitch", "应用程序全局跟踪开关");
		// **********************************************************************


		// 构造及析构函数 *******************************************************
		/// <summary>
		/// 构造函数
		/// </summary>
		public SunException(object oSource, int nCode, string sMessage, Exception oInnerException, bool bLog) : 
			base("(Code=" + nCode + ") " + sMessage, oInnerException)
		{
			// Source is only set for a non-null source object, so a null source leaves the default
			// Source behaviour in place.
			if (oSource != null) Source = oSource.ToString();
			Code = nCode;
			// This runs before the exception is thrown, so its own stack trace usually has no
			// frames yet and the log shows only its type and message. Inner exceptions that were
			// already thrown keep their frames.
			if (bLog) TraceLog(this);
		}
		/// <summary>
		/// This constructor does not call the full one, so Code stays 0, the message has no code
		/// prefix and nothing is logged.
		/// </summary>
		public SunException() : base() {}
		/// <summary>
		/// For example, new SunException("disk full", true) gets the message "(Code=0) disk full"
		/// and is logged.
		/// </summary>
		public SunException(string sMessage, bool bLog) : this(sMessage, null, bLog) {}
		public SunException(string sMessage, Exception oInnerException, bool bLog) : this(null, 0, sMessage, oInnerException, bLog) {}
		public SunException(object oSource, int nCode, string sMessage, bool bLog) : this(oSource, nCode, sMessage, null, bLog) {}
		// **********************************************************************

		
		// 一般性成员函数 *******************************************************
		/// <summary>
		/// 将错误信息写入trace
		/// </summary>
		/// <param name="e"></param>
		public static void TraceLog(Exception e)
		{
			// The formatted text is built before WriteLineIf checks the switch, so the formatting
			// cost is paid even when the switch is Off.
			System.Diagnostics.Trace.WriteLineIf(
				GlobalSwitch.Level != TraceLevel.Off,
				FormatExceptions(e));
		}

		/// <summary>
		/// 格式化错误消息
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		public static string FormatExceptions(Exception e)
		{
			// 添加文件头
			string sLog = string.Format("##### {0:yyyy-MM-dd HH:mm:ss} - {1} #####\r\n", DateTime.Now, System.Environment.OSVersion);
			// 添加异常信息
			for (Exception oException = e; oException != null; oException = oException.InnerException)
				sLog += FormatException(oException);
			// The trailing line break leaves a blank line between log entries.
			sLog += "\r\n";
			return sLog;
		}

		/// <summary>
		/// 格式化单个异常消息
		/// </summary>
		/// <param name="e"></param>
		/// <returns></returns>
		public static string FormatException(Exception e)
		{
			// Exception type and message
			string sLog = "\r\n[" + e.GetType().ToString() + ": " + e.Message + "]\r\n";

			// Stack trace info
			StackTrace trace = new StackTrace(e, true);
			for(int i = 0; i < trace.FrameCount; i++) {
				StackFrame frame = trace.GetFrame(i);
				MethodBase method = frame.GetMethod();
				// Each frame becomes "Namespace.Type: signature".
				sLog += "   " + method.DeclaringType.Namespace + "." + method.DeclaringType.Name + ": " + method.ToString();
				// GetFileName is null when no debug symbols are available; the " in file:line"
				// part is then left out.
				if (frame.GetFileName() != null) sLog += " in " + frame.GetFileName() + ":" + frame.GetFileLineNumber();
				sLog += "\r\n";
			}
			return sLog;
		}
		// **********************************************************************

	}
}
