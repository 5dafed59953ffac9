<%@ Page Language="C#" Inherits="PelreTec.Web.SunPage" %>
<script runat="server">
	// 测试页：?download=NAME 下载 web.config；否则设置各客户端脚本并显示 CheckIsReferrer 的结果；
	// 回发时报告 CheckUploadFile 的大小和扩展名规则
	void Page_Load(object sender, EventArgs e)
	{
		if (PageParam("download") != "") ClientDownload(Server.MapPath("web.config"), PageParam("download"));
		lblReferrer.Text = "referrer=" + CheckIsReferrer(new string[] { "Default.aspx" });
		ClientSubmitBind(ref txtName, btnGo);
		SetAlert(btnGo, "it's ok?");
		SetIFrameSize("frame1", false, true);
		ClientAlertFocus("name's empty", ref txtName);
		if (!IsPostBack) return;
		Response.Write("size=" + CheckUploadFile(file1, 2, 10) + ":" + LastCheckError + "\n");
		Response.Write("ext=" + CheckUploadFile(file1, new string[] { ".txt", ".csv" }) + ":" + LastCheckError + "\n");
		Response.End();
	}
</script>
<html><body id="bodyid" runat="server"><form id="Form1" runat="server">
<input type="file" id="file1" runat="server" /><asp:TextBox id="txtName" runat="server" /><asp:Button id="btnGo" runat="server" />
<iframe id="frame1" runat="server"></iframe><asp:Label id="lblReferrer" runat="server" />
</form></body></html>
