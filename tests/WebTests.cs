// SunPage 和 SunSoapExtension 在宿主中：示例网站经 fastcgi-mono-server4 和 nginx 运行在本机的空闲端口上
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using PelreTec.Web;
using Xunit;

/// <summary>
/// Shared fixture for WebTests: it copies the example site into a temporary folder with its own
/// database and serves it through fastcgi-mono-server4 behind nginx on two free local ports.
/// Dispose kills both processes.
/// </summary>
public class WebHost : IDisposable
{
	public string Url;
	private Process fastcgi, nginx;

	/// <summary>
	/// Binding to port 0 makes the system choose a free port. The listener is then stopped so nginx
	/// or the fastcgi server can bind that port.
	/// </summary>
	private static int FreePort()
	{
		TcpListener l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	public WebHost()
	{
		// The second name contains double quotes so HTML and CSV escaping can be checked.
		string db = Db.Create("CREATE TABLE customer (cid INTEGER PRIMARY KEY, name NVARCHAR(50))",
			"INSERT INTO customer (name) VALUES (N'张三')", "INSERT INTO customer (name) VALUES ('Li \"Si\"')");
		string dir = Path.Combine(Path.GetTempPath(), "web-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(dir, "bin"));
		// Copies the site files, the test page and the two assemblies into bin, where the site
		// loads its assemblies.
		foreach (string f in Directory.GetFiles(Db.Root("PelreTec/example")))
			File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
		File.Copy(Db.Root("tests/web/Check.aspx"), Path.Combine(dir, "Check.aspx"));
		foreach (string f in new string[] { "PelreTec.dll", "SQLDMO.dll" })
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(dir, "bin", f));
		string config = Path.Combine(dir, "web.config");
		// Points the site's connection string at the test database by replacing the literal text
		// from the example's web.config.
		File.WriteAllText(config, File.ReadAllText(config).Replace("database=shop;server=(local)", "database=" + db + ";server=" + Db.Server));

		int http = FreePort(), fcgi = FreePort();
		string conf = Path.Combine(dir, "nginx.conf");
		// Rewrites the copied nginx.conf so nginx listens on the http port, forwards to the fcgi
		// port and keeps its own files under the site folder.
		File.WriteAllText(conf, File.ReadAllText(conf).Replace("127.0.0.1:8080", "127.0.0.1:" + http)
			.Replace("127.0.0.1:9000", "127.0.0.1:" + fcgi).Replace("/tmp/pelretec-example-nginx", dir + "/nginx"));
		fastcgi = Start("fastcgi-mono-server4", "/applications=/:" + dir + " /socket=tcp:127.0.0.1:" + fcgi);
		nginx = Start("nginx", "-p " + dir + " -c nginx.conf");
		Url = "http://127.0.0.1:" + http + "/";
		// Polls Default.aspx up to 120 times, 500 ms apart, until it answers. WebException covers
		// both refused connections and error statuses. If the site never answers, the constructor
		// still returns and the tests fail on their own requests.
		for (int i = 0; i < 120; i++)
		{
			try { Text(Get("Default.aspx", null)); return; }
			catch (WebException) { System.Threading.Thread.Sleep(500); }
		}
	}

	/// <summary>
	/// Output and error are redirected and drained asynchronously by empty handlers, so a child
	/// process never blocks on a full pipe.
	/// </summary>
	private static Process Start(string file, string args)
	{
		ProcessStartInfo psi = new ProcessStartInfo(file, args);
		psi.UseShellExecute = false;
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		Process p = Process.Start(psi);
		p.OutputDataReceived += delegate {};
		p.ErrorDataReceived += delegate {};
		p.BeginOutputReadLine();
		p.BeginErrorReadLine();
		return p;
	}

	public void Dispose()
	{
		// Kill failures, for example on a process that has already exited, are ignored so that
		// both processes are always tried.
		foreach (Process p in new Process[] { nginx, fastcgi })
			try { p.Kill(); } catch (Exception) {}
	}

	public HttpWebResponse Get(string page, string referrer)
	{
		HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + page);
		if (referrer != null) req.Referer = referrer;
		// For 4xx and 5xx statuses GetResponse throws WebException instead of returning.
		return (HttpWebResponse)req.GetResponse();
	}
	public HttpWebResponse Post(string page, string contentType, byte[] body)
	{
		HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + page);
		req.Method = "POST";
		req.ContentType = contentType;
		// Every POST carries this header, including form and upload posts; the raw SOAP post to
		// ZipService.asmx needs it.
		req.Headers["SOAPAction"] = "\"http://tempuri.org/Repeat\"";
		using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
		return (HttpWebResponse)req.GetResponse();
	}
	public static byte[] Bytes(HttpWebResponse resp)
	{
		MemoryStream m = new MemoryStream();
		using (Stream s = resp.GetResponseStream()) PelreTec.SunHelper.StreamCopy(s, m);
		return m.ToArray();
	}
	public static string Text(HttpWebResponse resp)
	{
		// Decodes as UTF-8 whatever charset the response declares.
		return Encoding.UTF8.GetString(Bytes(resp));
	}
}

[WebServiceBinding(Name = "ZipServiceSoap", Namespace = "http://tempuri.org/")]
public class ZipServiceProxy : SoapHttpClientProtocol
{
	[SoapDocumentMethod("http://tempuri.org/Repeat", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/",
		Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
	[SunSoapExtension(ZipOutput = true, UnzipInput = true)]
	public string Repeat(string text, int count)
	{
		// Invoke returns the results with the method's return value first.
		return (string)Invoke("Repeat", new object[] { text, count })[0];
	}
}

public class WebTests : IClassFixture<WebHost>
{
	private WebHost web;
	/// <summary>
	/// xUnit passes in the single WebHost shared by every test of this class.
	/// </summary>
	public WebTests(WebHost host) { web = host; }

	/// <summary>
	/// 页面中的隐藏字段（__VIEWSTATE 等），回发时带上
	/// </summary>
	private string[][] Hidden(string page)
	{
		// Only hidden inputs named __something are matched, and only with their attributes in the
		// order name, id, value.
		MatchCollection ms = Regex.Matches(WebHost.Text(web.Get(page, null)), "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"");
		string[][] result = new string[ms.Count][];
		for (int i = 0; i < ms.Count; i++) result[i] = new string[] { ms[i].Groups[1].Value, ms[i].Groups[2].Value };
		return result;
	}

	/// <summary>
	/// 取得页面后按下一个按钮回发
	/// </summary>
	private HttpWebResponse PostBack(string customer, string button)
	{
		// Naming the button with any value makes the page handle that button's click, and customer
		// is the dropdown value ("" means none chosen). The hidden fields come from a fresh GET.
		string form = "ddlCustomer=" + customer + "&" + button + "=x";
		foreach (string[] h in Hidden("Default.aspx"))
			form += "&" + h[0] + "=" + Uri.EscapeDataString(h[1]);
		return web.Post("Default.aspx", "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(form));
	}

	[Fact]
	public void PageFillsItsListFromTheDatabaseAndReadsItsParameter()
	{
		string html = WebHost.Text(web.Get("Default.aspx", null));
		Assert.Contains("<option value=\"1\">张三</option>", html);
		Assert.Contains("<option value=\"2\">Li &quot;Si&quot;</option>", html);
		// With no n, or a non-numeric n, the page shows -1; 0 and 7 are shown as given.
		Assert.Contains(">n = -1<", html);
		Assert.Contains(">n = -1<", WebHost.Text(web.Get("Default.aspx?n=abc", null)));
		Assert.Contains(">n = 0<", WebHost.Text(web.Get("Default.aspx?n=0", null)));
		Assert.Contains(">n = 7<", WebHost.Text(web.Get("Default.aspx?n=7", null)));
	}

	[Fact]
	public void ListedDataDownloadsAsCsvAndZipOrAlertsWhenNothingIsChosen()
	{
		// The expected text follows the TableExportToCSV rules and holds the whole table,
		// whichever customer is posted.
		string csv = "\"cid\",\"name\"\n\"1\",\"张三\"\n\"2\",\"Li \"\"Si\"\"\"";
		HttpWebResponse resp = PostBack("1", "btnCsv");
		Assert.Equal("attachment; filename=customer.csv", resp.Headers["Content-Disposition"]);
		Assert.Equal(csv, WebHost.Text(resp));

		resp = PostBack("2", "btnZip");
		Assert.Equal("attachment; filename=customer.zip", resp.Headers["Content-Disposition"]);
		ZipInputStream zip = new ZipInputStream(new MemoryStream(WebHost.Bytes(resp)));
		Assert.Equal("customer.csv", zip.GetNextEntry().Name);
		// The entry is read with Encoding.Default, which must match the encoding the page used, or
		// the non-ASCII name will not compare equal.
		Assert.Equal(csv, new StreamReader(zip, Encoding.Default).ReadToEnd());

		// Apostrophes are replaced with &#39; so the check holds whether or not the page encodes
		// them.
		Assert.Contains("onload=\"alert(&#39;请先选择一个客户。&#39;);\"", WebHost.Text(PostBack("", "btnCsv")).Replace("'", "&#39;"));
	}

	[Fact]
	public void SoapMessagesTravelGzipCompressed()
	{
		ZipServiceProxy proxy = new ZipServiceProxy();
		proxy.Url = web.Url + "ZipService.asmx";
		Assert.Equal("ababab", proxy.Repeat("ab", 3));

		// Raw post: the request is gzip-compressed by hand, the answer must start with the gzip
		// magic bytes 1F 8B, and it must decompress to the SOAP result.
		MemoryStream request = new MemoryStream(Encoding.UTF8.GetBytes(
			"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
			"<soap:Body><Repeat xmlns=\"http://tempuri.org/\"><text>xy</text><count>2</count></Repeat></soap:Body></soap:Envelope>"));
		MemoryStream zipped = new MemoryStream();
		PelreTec.SunHelper.GZipCompress(request, zipped);
		byte[] answer = WebHost.Bytes(web.Post("ZipService.asmx", "text/xml; charset=utf-8", zipped.ToArray()));
		Assert.Equal(new byte[] { 0x1F, 0x8B }, new byte[] { answer[0], answer[1] });
		MemoryStream plain = new MemoryStream();
		PelreTec.SunHelper.GZipDeCompress(new MemoryStream(answer), plain);
		Assert.Contains("<RepeatResult>xyxy</RepeatResult>", Encoding.UTF8.GetString(plain.ToArray()));
	}

	/// <summary>
	/// 回发 Check.aspx，带一个名为 name、size 字节的文件（name 为 null 时不带文件）
	/// </summary>
	private string Upload(string name, int size)
	{
		// The random part keeps the boundary from appearing inside any field.
		string b = "----" + Guid.NewGuid().ToString("N");
		string body = "";
		foreach (string[] h in Hidden("Check.aspx"))
			body += "--" + b + "\r\nContent-Disposition: form-data; name=\"" + h[0] + "\"\r\n\r\n" + h[1] + "\r\n";
		if (name != null)
			body += "--" + b + "\r\nContent-Disposition: form-data; name=\"file1\"; filename=\"" + name + "\"\r\n" +
				"Content-Type: application/octet-stream\r\n\r\n" + new string('a', size) + "\r\n";
		body += "--" + b + "--\r\n";
		return WebHost.Text(web.Post("Check.aspx", "multipart/form-data; boundary=" + b, Encoding.ASCII.GetBytes(body)));
	}

	[Fact]
	public void UploadChecksApplySizeAndExtensionRules()
	{
		// Check.aspx prints each check as "name=result:message". Size must be at least 2 and under
		// 10 bytes (5 passes, 11 and 1 fail), and the extension must be .txt or .csv in any case
		// (b.EXE fails, c.CSV passes).
		Assert.Equal("size=True:\next=True:\n", Upload("a.txt", 5));
		string big = Upload("b.EXE", 11);
		Assert.Contains("size=False:上载文件必须小于10字节（Bytes）。", big);
		Assert.Contains("ext=False:文件类型不正确（扩展名必须为“.txt;.csv;”）。", big);
		Assert.Contains("size=False:上载文件必须至少2字节（Bytes）。", Upload("c.CSV", 1));
		Assert.Contains("ext=True:", Upload("c.CSV", 1));
		Assert.Contains("size=False:请选择要上载的文件。", Upload(null, 0));
	}

	[Fact]
	public void ClientScriptsGoIntoTheirAttributes()
	{
		// Entity-encoded apostrophes are turned back so the scripts can be compared literally;
		// inside them, quotes from the message text appear as \'.
		string html = WebHost.Text(web.Get("Check.aspx", null)).Replace("&#39;", "'");
		Assert.Contains("onload=\"alert('name\\'s empty');Form1.txtName.focus();Form1.txtName.select();\"", html);
		// Key code 13 (Enter) clicks btnGo and cancels the default action.
		Assert.Contains("onkeydown=\"if(event.keyCode == 13){document.getElementById('btnGo').click();event.returnValue=false;}\"", html);
		Assert.Contains("onclick=\"return confirm('it\\'s ok?');", html);
		// The frame gets 16 extra width when its content is taller than the frame.
		Assert.Contains("onload=\"javascript:if (style.height&lt;frame1.document.body.scrollHeight) {style.width=frame1.document.body.scrollWidth+16;}" +
			"else {style.width=frame1.document.body.scrollWidth;}\"", html);
	}

	[Fact]
	public void FileDownloadSendsTheFileUnderItsNameWithTheExtension()
	{
		HttpWebResponse resp = web.Get("Check.aspx?download=conf", null);
		// The Content-Disposition file name is download's value with .config added, and the body
		// is the file's content.
		Assert.Equal("attachment; filename=conf.config", resp.Headers["Content-Disposition"]);
		Assert.Contains("<appSettings>", WebHost.Text(resp));
	}

	[Fact]
	public void ReferrerCheckComparesTheFileNameOnly()
	{
		// A referrer naming default.aspx passes even with another host, path and query, while
		// Other.aspx fails.
		Assert.Contains("referrer=True", WebHost.Text(web.Get("Check.aspx", "http://elsewhere.example/any/default.aspx?x=1")));
		Assert.Contains("referrer=False", WebHost.Text(web.Get("Check.aspx", "http://localhost/Other.aspx")));
	}
}
