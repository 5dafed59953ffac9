<%@ Page Language="C#" Inherits="PelreTec.Web.SunPage" %>
<script runat="server">
	// 测试页：显示 CheckIsReferrer 的结果；回发时报告 CheckUploadFile 的大小和扩展名规则
	void Page_Load(object sender, EventArgs e)
	{
		lblReferrer.Text = "referrer=" + CheckIsReferrer(new string[] { "Default.aspx" });
		if (!IsPostBack) return;
		Response.Write("size=" + CheckUploadFile(file1, 2, 10) + ":" + LastCheckError + "\n");
		Response.Write("ext=" + CheckUploadFile(file1, new string[] { ".txt", ".csv" }) + ":" + LastCheckError + "\n");
		Response.End();
	}
</script>
<html><body><form id="Form1" runat="server"><input type="file" id="file1" runat="server" /><asp:Label id="lblReferrer" runat="server" /></form></body></html>
