using System;

namespace PelreTec.Web
{
	/// <summary>
	/// SunSoapExtension 的设置：输出是否压缩，输入是否解压
	/// </summary>
	public struct SunSoapExtensionConfig
	{
		public bool zipOutput;
		public bool unzipInput;
	}
}
