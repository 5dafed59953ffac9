<%@ Page Language="C#" Inherits="PelreTec.Web.SunPage" %>
<script runat="server">
	// 示例页：下拉列表由数据库填充，列出的数据可下载为 CSV 或 ZIP
	void Page_Load(object sender, EventArgs e)
	{
		if (!IsPostBack)
			db.DataReader("SELECT cid, name FROM customer ORDER BY cid").Fill("cid", "name", "", ref ddlCustomer, "（请选择）");
		lblParam.Text = "n = " + PageParamInt32("n", -1);
	}

	void Download(bool zip)
	{
		if (ddlCustomer.SelectedValue == "")
		{
			ClientAlert("请先选择一个客户。");
			return;
		}
		PelreTec.SQL.DataSet ds = db.DataSet("SELECT cid, name FROM customer ORDER BY cid");
		ClientDownload(ref ds, 0, zip, "customer");
	}

	void btnCsv_Click(object sender, EventArgs e)
	{
		Download(false);
	}

	void btnZip_Click(object sender, EventArgs e)
	{
		Download(true);
	}
</script>
<html>
<head><title>PelreTec 示例</title></head>
<body id="bodyid" runat="server">
	<form id="Form1" runat="server">
		<asp:DropDownList id="ddlCustomer" runat="server" />
		<asp:Button id="btnCsv" runat="server" Text="下载 CSV" OnClick="btnCsv_Click" />
		<asp:Button id="btnZip" runat="server" Text="下载 ZIP" OnClick="btnZip_Click" />
		<asp:Label id="lblParam" runat="server" />
	</form>
</body>
</html>
