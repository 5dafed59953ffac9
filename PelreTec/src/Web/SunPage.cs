/*
 * Gives every derived page a database connection, typed readers for query-string values, helpers
 * that build small JavaScript snippets, file and CSV download writers, and upload and referrer
 * checks. Most client helpers build a script and hand it to ClientScript, which writes it into the
 * onload attribute of the server-side body control. Because they pass Rewrite true, only the last
 * script set during a request runs. OnLoad clears that attribute first, so scripts set by the
 * page's own Load handlers or later events are the ones that render. The upload checks leave their
 * reason in LastCheckError for the caller to read after a false result.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.IO;
using PelreTec;
using PelreTec.SQL;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksums;

namespace PelreTec.Web
{
	/// <summary>
	/// Base page that every page derives from; it opens a Connection from the "ConnectionString"
	/// app setting and clears any body onload script when the page loads.
	/// </summary>
	public class SunPage : System.Web.UI.Page
	{
		public const string JS_Popup = "javascript:PopupWindow('{0}','{1}',-1,-1,{2},{3})";
		/// <summary>
		/// Used by SetAlert; when the user cancels the confirm box, the onclick handler returns
		/// false and the click's default action does not run.
		/// </summary>
		public const string JS_Confirm = "return confirm('{0}');";
		public const string DB_ConnectionString = "ConnectionString";
		
		/// <summary>
		/// ClientScript looks this ID up with Page.FindControl. The page's body must be a server
		/// control with this ID, or every helper that goes through ClientScript does nothing.
		/// </summary>
		public string JS_BodyId = "bodyid";
		/// <summary>
		/// Form name that ClientAlertFocus uses when the text box's parent is not the HtmlForm
		/// itself.
		/// </summary>
		public string JS_FormId = "Form1";

		public Connection db;
		
		/// <summary>
		/// Set by the CheckUploadFile overloads; an empty string means the last check passed.
		/// </summary>
		public string LastCheckError;

		public SunPage()
		{
			// Built in the constructor, so each page instance has its Connection before any page
			// event runs.
			db = new Connection(SunHelper.AppSetting(DB_ConnectionString));
			LastCheckError = "";
		}
		protected override void OnLoad(EventArgs e)
		{
			// Passing a null script with Rewrite true removes the body onload attribute, so a page
			// starts with no leftover onload handler. The body exists, with the onload restored from
			// view state, only from here on, before the page's own Load handlers.
			ClientScript(null,true);
			base.OnLoad(e);
		}
		//-------------------------------------------------------------
		// 根据参数名取得页面传入的请求参数的值。 
		// 如果页面没有这个参数，或服务器端无法取得此参数，则会返回一个空白字符串。 
		//-------------------------------------------------------------
		public string PageParam(string name)
		{
			// Reads only the query string; posted form fields are not searched.
			string s = Request.QueryString[name];
			if (s==null) return "";
			return s;
		}
		//-------------------------------------------------------------
		// 根据参数名取得页面传入的 Int32 整数类型 的请求参数的值。 
		// 如果页面没有这个参数，或服务器端无法取得此参数，
		// 或参数无法被转换成 Int32 类型，则会返回 defaultVal 中指定的默认值。 
		//-------------------------------------------------------------
		public int PageParamInt32(string name, int defaultVal)
		{
			string s = PageParam(name);
			try 
			{
				// An empty string from PageParam does not convert either, so a missing parameter
				// falls back to defaultVal, as the header above says.
				return System.Convert.ToInt32(s);}
			catch (Exception)
			{ 	
				return defaultVal;
			}
		}
		//-------------------------------------------------------------
		// 根据参数名取得页面传入的 Int64 整数类型 的请求参数的值。 
		// 如果页面没有这个参数，或服务器端无法取得此参数，
		// 或参数无法被转换成 Int64 类型，则会返回 defaultVal 中指定的默认值。 
		//-------------------------------------------------------------
		public long PageParamInt64(string name, long defaultVal)
		{
			string s = PageParam(name);
			try 
			{
				// Values outside the Int64 range also throw, so "9223372036854775808" yields
				// defaultVal.
				return System.Convert.ToInt64(s);}
			catch (Exception)
			{ 	
				return defaultVal;
			}
		}
		//-------------------------------------------------------------
		// 根据参数名取得页面传入的 Float 类型 的请求参数的值。 
		// 如果页面没有这个参数，或服务器端无法取得此参数，
		// 或参数无法被转换成 Float 类型，则会返回 defaultVal 中指定的默认值。 
		//-------------------------------------------------------------
		public float PageParamFloat(string name, float defaultVal)
		{
			string s = PageParam(name);
			try 
			{
				// Convert.ToSingle parses with the server's current culture, so whether "1.5" or
				// "1,5" converts depends on that culture; text that fails to parse yields
				// defaultVal.
				return System.Convert.ToSingle(s);}
			catch (Exception)
			{ 	
				return defaultVal;
			}
		}
		//-------------------------------------------------------------
		// 在网页运行时动态改变页面显示的标题。
		//-------------------------------------------------------------
		private void SetCaption(string caption)
		{
			string s = "<script language=JavaScript>" + 
				"document.title='" + caption + "';" +
				"</script>";
			// Registered once per request under a fixed key, so a second call in the same request
			// has no effect and the first caption stays.
			if (!IsClientScriptBlockRegistered("SHOW_PAGE_TITLE"))
			{
				RegisterClientScriptBlock("SHOW_PAGE_TITLE", s);
			}
		}
		//-------------------------------------------------------------
		// 在 BODY 中注入指定的脚本内容
		//-------------------------------------------------------------
		public void ClientScript(string Script, bool Rewrite)
		{
			// A missing control gives null, and the cast leaves it null, so the whole method is
			// skipped.
			HtmlGenericControl ControlBody = (HtmlGenericControl)Page.FindControl(JS_BodyId);
			//-----
			if (ControlBody != null)
			{
				// There are four cases: a null script with Rewrite removes onload, and a null
				// script without Rewrite does nothing. A script with Rewrite replaces onload, and
				// a script without Rewrite is appended. Appending "b();" to "a();" gives
				// "a();b();", so each script needs its closing semicolon.
				if (Script == null)
				{
					if (Rewrite) {
						ControlBody.Attributes.Remove("onload");}
				}
				else 
				{
					if (Rewrite)
					{
						ControlBody.Attributes["onload"] = Script;
					}
					else
					{
						ControlBody.Attributes["onload"] += Script;
					}
				}
			}
		}
		//-------------------------------------------------------------
		// 页面运行运行时显示一个消息
		//-------------------------------------------------------------
		public void ClientAlert(string msg, bool close)
		{
			// Escapes single quotes so the text fits inside the single-quoted JavaScript literal,
			// e.g. It's becomes It\'s.
			msg = msg.Replace("'", "\\'");
			string s1 = "alert('" + msg + "');" +
				(close ? "window.close();" : "");
			ClientScript(s1, true);
		}
		public void ClientAlert(string msg)
		{
			ClientAlert(msg, false);
		}
		//-------------------------------------------------------------
		// 提示一个信息，并转到指定的 URL。
		//-------------------------------------------------------------
		public void ClientAlertGo(string msg, string url)
		{
			msg = msg.Replace("'", "\\'");
			url = url.Replace("'", "\\'");
			// Runs when the body loads: the alert shows first, then the browser goes to url.
			string s1 = "alert('" + msg + "');" + 
				"window.location.href='" + url + "';";
			ClientScript(s1 ,true);
		}
		//-------------------------------------------------------------
		// 把指定的文本框中的内容选择到位，并显示提示消息（可以不指定消息）。
		//-------------------------------------------------------------
		public void ClientAlertFocus(string msg, ref TextBox txtBox)
		{
			string s1;
			Control fm = txtBox.Parent;
			//-----
			if (fm != null && fm.GetType().ToString() == "System.Web.UI.HtmlControls.HtmlForm")
			{
				s1 = fm.ClientID + "." + txtBox.ID + ".focus();" +
					fm.ClientID + "." + txtBox.ID + ".select();";
			}
			else
			{
				s1 = JS_FormId + "." + txtBox.ID + ".focus();" +
					JS_FormId + "." + txtBox.ID + ".select();";
			}
			//-----

			msg = msg.Replace("'", "\\'");
			// Escaping runs before this test, so an empty message still gives only the
			// focus-and-select script.
			if (msg != "")
			{
				s1 = "alert('" + msg + "');" + s1;
			}
			//-----
			ClientScript(s1, true);
		}
		//-------------------------------------------------------------
		// 当在指定的文本框中按下回车时，执行指定的提交操作（可以不指定提交按清）。
		//-------------------------------------------------------------
		public void ClientSubmitBind(ref TextBox txtBox, Button btnBindSubmit)
		{
			string s1;
			if (btnBindSubmit != null)
			{
				// Key code 13 is Enter. The bound button is clicked through its ClientID, and
				// returnValue=false stops the browser's own Enter submit. With no button, Enter is
				// just suppressed.
				s1 = "if(event.keyCode == 13){document.getElementById('" + btnBindSubmit.ClientID + "').click();event.returnValue=false;}";
			}
			else
			{
				s1 = "if(event.keyCode == 13){event.returnValue=false;}";
			}
			txtBox.Attributes["onkeydown"] = s1;
		}
		//-------------------------------------------------------------
		// 当点击指定的控件时，弹出提问对话框。
		//-------------------------------------------------------------
		public void SetAlert(WebControl control, string msg)
		{
			msg = msg.Replace("'", "\\'");
			// Replaces any onclick already on the control.
			control.Attributes["onclick"] = string.Format(JS_Confirm, msg);
		}
		//-------------------------------------------------------------
		// 当乘内聚框架（IFrame）载入目标页面后要自动调整合适大小。
		//-------------------------------------------------------------
		public void SetIFrameSize(string FrameName, bool AutoHeight, bool AutoWidth)
		{
			HtmlGenericControl frame = (HtmlGenericControl)Page.FindControl(FrameName);
			//-----
			if (frame != null)
			{
				string s1 = "";
				// The frame name is used as a script object to reach the loaded document's body
				// size. The bare style in the handler refers to the frame element's own style.
				string s2 = FrameName + ".document.body.";
				//-----
				if (AutoHeight == true & AutoWidth == true)
				{
					s1 = "style.height=" + s2 + "scrollHeight;" +
						"style.width=" + s2 + "scrollWidth;";
				}
				else if (AutoWidth == true)
				{
					s1 = "if (style.height<" + s2 + "scrollHeight) {" +
						"style.width=" + s2 + "scrollWidth+16;}" +
						"else {style.width=" + s2 + "scrollWidth;}";
				}
				else if (AutoHeight == true)
				{
					s1 = "if (style.width<" + s2 + "scrollWidth) {" +
						"style.height=" + s2 + "scrollHeight+16;}" +
						"else {style.height=" + s2 + "scrollHeight;}";
				}
				//-----
				if (s1 != "")
				{
					frame.Attributes["onload"] = "javascript:" + s1;
				}
			}
		}
		//-------------------------------------------------------------
		// 在客户端下载指定的文件。
		//-------------------------------------------------------------
		public bool ClientDownload(string local_file, string save_as)
		{
			byte[] buff = null;
			// A negative size from FileReadData means the read failed; nothing is written to the
			// response then.
			int file_size = SunHelper.FileReadData(local_file, ref buff);
			//-----
			if (file_size < 0) 
			{
				return false;
			}
			//-----
			string ext, fname;
			//-----
			ext = Path.GetExtension(local_file);
			fname = save_as;
			// Appends the local extension unless save_as already ends with it, ignoring case. With
			// local "a.PDF": save_as "report" gives LastIndexOf -1, not 2, so the name becomes
			// "report.PDF". For "report.pdf" it gives 6, equal to 10-4, so the name is unchanged.
			if (save_as.ToUpper().LastIndexOf(ext.ToUpper()) != save_as.Length - ext.Length) 
			{
				fname = fname + ext;
			}
			// URL-encoding lets non-ASCII names pass in the header; spaces become '+'.
			fname = HttpUtility.UrlEncode(fname);
			//-----
			Response.Clear();
			Response.ContentType = "application/octet-stream";
			Response.AppendHeader("Accept-Ranges", "bytes");
			Response.AppendHeader("Accept-Length", file_size.ToString());			
			Response.AppendHeader("Content-Disposition", "attachment; filename=" + fname);
			Response.BinaryWrite(buff);
			// Response.End ends the request here, so no page markup follows the file bytes.
			Response.End();
			//-----
			return true;
		}
		//-------------------------------------------------------------
		// 在客户端下载指定的数据集表格。
		//-------------------------------------------------------------
		public bool ClientDownload(ref DataSet ds, int TableIdx, bool ZipCompress, string save_as)
		{
			string s = ds.TableExportToCSV(TableIdx);
			string fname = HttpUtility.UrlEncode(save_as + (ZipCompress ? ".zip" : ".csv"));
			//-----
			Response.Clear();
			Response.ContentType = "application/octet-stream";
			Response.AppendHeader("Accept-Ranges", "bytes");
			Response.AppendHeader("Content-Disposition", "attachment; filename=" + fname);
			//-----
			if (!ZipCompress) 
			{
				Response.AppendHeader("Accept-Length", s.Length.ToString());
				Response.Write(s);
			}
			else 
			{
				// Encoding.Default is the server's system code page, so the CSV bytes inside the
				// zip depend on it.
				byte[] buff = System.Text.Encoding.Default.GetBytes(s);
				//-----
				Crc32 crc = new ICSharpCode.SharpZipLib.Checksums.Crc32();
				MemoryStream ms = new MemoryStream();
				ZipOutputStream zip = new ZipOutputStream(ms);
				zip.SetLevel(6);
				// The size and CRC are set on the entry before PutNextEntry, so the entry header
				// carries them; level 6 is on SharpZipLib's 0–9 scale.
				ZipEntry entry = new ZipEntry(save_as + ".csv");
                entry.DateTime = DateTime.Now;
				entry.Size = buff.Length;
				crc.Reset();
				crc.Update(buff);
				entry.Crc = crc.Value;
				zip.PutNextEntry(entry);
				zip.Write(buff, 0, buff.Length);
				// Finish writes the zip directory without closing the MemoryStream, so ms.Length
				// and ToArray cover the whole archive; the stream is closed only after it is sent.
				zip.Finish();
				//-----
				Response.AppendHeader("Accept-Length", ms.Length.ToString());
				Response.BinaryWrite(ms.ToArray());
				zip.Close();
			}
			Response.End();
			//-----
			return true;
		}
		//-------------------------------------------------------------
		// 当处理客户端上载的文件时，检查上载文件是否合法。
		//-------------------------------------------------------------
		public bool CheckUploadFile(HtmlInputFile iFile)
		{
			LastCheckError = "";
			//-----
			HttpPostedFile pFile = iFile.PostedFile;
			// When no file is chosen, the browser still posts the field with an empty file name,
			// which is caught here.
			if (pFile == null || pFile.FileName == "")
			{
				LastCheckError = "找不到上载文件信息。";
				return false;
			}
			else
			{
				return true; 
			}
		}
		public bool CheckUploadFile(HtmlInputFile iFile, int SizeMin, int SizeMax)
		{
			LastCheckError = "";
			//-----
			if (!CheckUploadFile(iFile))
			{
                // Replaces the base overload's message with one asking the user to choose a file.
                LastCheckError = "请选择要上载的文件。";
            } 
            else 
            {
				HttpPostedFile pFile = iFile.PostedFile;
				//-----
				if (SizeMin >= 0 && pFile.ContentLength < SizeMin)
				{
					LastCheckError = "上载文件必须至少" + SizeMin + "字节（Bytes）。";
				} 
				else if (SizeMax >= 0 && pFile.ContentLength > SizeMax)
				{
					LastCheckError = "上载文件必须小于" + SizeMax + "字节（Bytes）。";
				}
				else 
				{
					LastCheckError = "";
				}
			}
			//-----
			return (LastCheckError == "");
		}
		public bool CheckUploadFile(HtmlInputFile iFile, string[] ExtList)
		{
			LastCheckError = "";
			//-----
			if (!CheckUploadFile(iFile))
			{
                LastCheckError = "请选择要上载的文件。";
            } 
            else 
            {
				HttpPostedFile pFile = iFile.PostedFile;
				//-----
				if (ExtList != null && ExtList.Length > 0)
				{
					string ext = Path.GetExtension(pFile.FileName).ToUpper();
					string ls1 = "";
					//-----
					for (int i = 0; i < ExtList.Length; i++)
					{
						if (ext == ExtList[i].ToUpper())
						{
							return true;
						}
						else 
						{
							ls1 = ls1 + ExtList[i] + ";";
						}
					}
					//-----
					LastCheckError = "文件类型不正确（扩展名必须为“" + ls1 + "”）。";
				} 
				else 
				{
					return true;
				}
			}
			//-----
			return (LastCheckError == "");
		}
		//-------------------------------------------------------------
		// 取得连接当前网页的来源文件。
		//-------------------------------------------------------------
		public string InfoReferrerFile
		{
			get
			{
				if (Request.UrlReferrer == null)
				{
					return "";
				}
				//-----
				// Only the file name is compared, so a referrer from any host or folder with the
				// same name passes.
				return Path.GetFileName(Request.UrlReferrer.LocalPath);
			}
		}
		//-------------------------------------------------------------
		// 检查连接当前网页的来源文件是否合法。
		//-------------------------------------------------------------
		public bool CheckIsReferrer(string[] FileName)
		{
			// Matching ignores case and compares file names only. With no referrer, RefFile is ""
			// and matches only an empty entry.
			string RefFile = this.InfoReferrerFile.ToUpper();
			//-----
			for (int i=0; i<FileName.Length; i++)
			{
				if (RefFile == FileName[i].ToUpper())
				{
					return true;
				}
			}
			//-----
			return false;
		}
	}
}
