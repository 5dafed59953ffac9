<%@ WebService Language="C#" Class="ZipService" %>
using System.Web.Services;
using PelreTec.Web;

/// <summary>
/// 示例服务：请求和应答都经 SunSoapExtension 以 gzip 压缩传送
/// </summary>
[WebService(Namespace = "http://tempuri.org/")]
public class ZipService : WebService
{
	[WebMethod]
	[SunSoapExtension(ZipOutput = true, UnzipInput = true)]
	public string Repeat(string text, int count)
	{
		string s = "";
		for (int i = 0; i < count; i++) s += text;
		return s;
	}
}
