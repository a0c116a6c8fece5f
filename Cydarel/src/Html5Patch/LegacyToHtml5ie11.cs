using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using PppNet;

namespace Cydarel.Html5Patch
{
	public class LegacyToHtml5ie11
	{
		private bool UseSingleWindow;
		public LegacyToHtml5ie11(bool useSingleWindow)
		{
			this.UseSingleWindow = useSingleWindow;
		}
		public byte[] FixSvg(byte[] buffer, int len, bool useHTML5)
		{
			if (!useHTML5) return buffer;
			// A gzip body, detected by its two magic bytes, is decompressed first so the XML
			// parser sees plain text; len is not used, so the whole array is parsed.
			if (buffer[0] == 0x1F && buffer[1] == (byte)0x8B) buffer = PppNet.ZipCompression.Decompress(buffer);

			XmlDocument doc = new System.Xml.XmlDocument();
			string xml = System.Text.Encoding.UTF8.GetString(buffer);
			doc.LoadXml(xml);
			// Only documents without a namespace are patched, so already namespaced SVG passes
			// through with just the declaration stripped.
			if (string.IsNullOrEmpty(doc.DocumentElement.NamespaceURI))
			{
				doc.DocumentElement.SetAttribute("xmlns", "http://www.w3.org/2000/svg");
				foreach (System.Xml.XmlElement svg in doc.SelectNodes("/*//svg"))
				{
					//wpf handle width/height oddly, remove and replace in styles later.
					svg.RemoveAttribute("width");
					svg.RemoveAttribute("height");
				}
				//handle root too, in case root is svg.
				string widthStr = doc.DocumentElement.GetAttribute("width");
				if (!string.IsNullOrEmpty(widthStr))
				{
					int width;
					// The root width is scaled by 4/3 with integer math, e.g. 300 becomes 400; a
					// value with a unit or percent is left as it is.
					if (int.TryParse(widthStr, out width))
						doc.DocumentElement.SetAttribute("width", ((width * 4 / 3).ToString()));

				}
				string heightStr = doc.DocumentElement.GetAttribute("height");
				if (!string.IsNullOrEmpty(heightStr))
				{
					int height;
					// The root height is doubled rather than scaled like width, e.g. 150 becomes
					// 300.
					if (int.TryParse(heightStr, out height))
						doc.DocumentElement.SetAttribute("height", (height * 2).ToString());
				}

				//wpf needs unit for font size, patch styles with such.
				System.Text.RegularExpressions.Regex fontRegex = new System.Text.RegularExpressions.Regex("font-size:(\\d+)(;|$|\\s)");
				// This absolute path only matches a root named svg with no namespace prefix.
				XmlElement mainStyle = doc.SelectSingleNode("/svg/style") as System.Xml.XmlElement;
				if (mainStyle != null)
				{
					string orgText = mainStyle.InnerText;
					// A bare number gets a px unit while its terminator is kept, e.g.
					// "font-size:12;" becomes "font-size:12px;".
					string newText = fontRegex.Replace(orgText, "font-size:${1}px$2");
					mainStyle.InnerText = newText;
				}

				//fix fonts with inline styles too.
				foreach (System.Xml.XmlAttribute styleAttr in doc.SelectNodes("//@style"))
				{
					string orgText = styleAttr.Value;
					string newText = fontRegex.Replace(orgText, "font-size:${1}px$2");
					styleAttr.Value = newText;
				}

				foreach (System.Xml.XmlNode textTagSvg in doc.SelectNodes("//svg[text[@class='dev']]"))
				{
					System.Xml.XmlAttribute overflow = textTagSvg.SelectSingleNode("@overflow") as System.Xml.XmlAttribute;
					//Only fix text with y origo at 0, otherwise they might have good reason of being hidden.
					System.Xml.XmlAttribute textYOrigo = textTagSvg.SelectSingleNode("text[@class='dev']/@y") as System.Xml.XmlAttribute;
					// An overflow attribute already on the element is left as it is.
					if (overflow == null && textYOrigo != null && textYOrigo.Value == "0")
					{
						//At least wpf refuses to show the text.
						((System.Xml.XmlElement)textTagSvg).SetAttribute("overflow", "visible");
					}
				}

			}
			//need to use mem-stream to get rid of doc version and encoding attributes.
			MemoryStream outStream = new MemoryStream();
			// Writing the content alone, not the document, drops the XML declaration from the
			// output.
			System.Xml.XmlTextWriter stream = new System.Xml.XmlTextWriter(outStream, System.Text.Encoding.UTF8);
			doc.WriteContentTo(stream);
			stream.Flush();
			return outStream.ToArray();
		}
		public byte[] FixHtml(byte[] buffer, int len, int port, string authority, bool useHTML5, double IEVersion)
		{
			// NUL bytes are turned into spaces before decoding so they do not reach the string
			// replacements; this changes the caller's array in place.
			for (int idx = 0; idx < buffer.Length; idx++)
				if (buffer[idx] == 0x00)
					buffer[idx] = 0x20;
			System.Text.Encoding enc = System.Text.Encoding.UTF8;
			string str = enc.GetString(buffer);
			System.Text.StringBuilder sb = new System.Text.StringBuilder(str);
			string replfrm3 = "<FORM ACTION=\"download.cgi\" ";
			// The iframe is inserted in front of each occurrence of the download form opening tag.
			if (str.Contains(replfrm3))
				sb.Replace(replfrm3, "<iframe src=\"/local/bar.html\" width=\"600px\" height=\"35px\" frameBorder=\"1\"><p>Your browser does not support iframes.</p></iframe><br/><br/>" + replfrm3);



			if (useHTML5)
			{
				// should always not have this.
				if (!str.Contains("<!DOCTYPE html>"))
				{
					//Html5 requires a doctypes, after HEAD the visual objects will be to small
					if (str.Contains("<html>")) sb.Replace("<html>", "<!DOCTYPE html><html>");
					if (str.Contains("<html ")) sb.Replace("<html ", "<!DOCTYPE html><html ");
					// The compatibility meta tag goes only into the lowercase head, or else the
					// uppercase one, never both.
					if (IEVersion >= 11.0)
					{
						// unless you remove caching of javascript from your browser, i not the case in newer builds of car software.
						Regex r = new Regex("<head>");
						if (r.IsMatch(str))
							sb.Replace("<head>", "<head><meta http-equiv=\"x-ua-compatible\" content=\"IE=9\"></meta>");
						else
						{
							r = new Regex("<HEAD>");
							if (r.IsMatch(str))
								sb.Replace("<HEAD>", "<HEAD><META http-equiv=\"x-ua-compatible\" content=\"IE=9\"></META>");
						}
					}
					Regex re;
					//needs to keep this variable, because tr.iref is not supported in ie10/11 for some reason.
					re = new Regex("tr\\.iref");
					if (re.IsMatch(str))
						sb.Replace("tr.iref", "(tr.iref?tr.iref:tr.getAttribute(\"iref\"))");

					//ie11 complains about <emtyty></empty> tags as first child.
					re = new Regex("(tr|tn|td|nextSibling)(\\.)firstChild");
					foreach (System.Text.RegularExpressions.Match m in re.Matches(str))
					{
						String elem = string.Format("{0}.firstElementChild", m.Groups[1].Value);
						// StringBuilder.Replace swaps every occurrence of the match text, so
						// repeated matches just find nothing left to replace.
						sb.Replace(m.ToString(), elem);
					}

					//icollocts with <emtyty></empty> tags as element sibling.
					re = new Regex("(tr|tn|td)(\\.)nextSibling");
					foreach (System.Text.RegularExpressions.Match m in re.Matches(str))
					{
						String elem = string.Format("{0}.nextElementSibling", m.Groups[1].Value);
						sb.Replace(m.ToString(), elem);
					}

					//bat v2.4 need documentMode with ie=11.
					re = new Regex("isIE=\\(navigator.appName.charAt\\(0\\)=='M'\\);");
					if (re.IsMatch(str))
						sb.Replace("isIE=(navigator.appName.charAt(0)=='M');",
							"isIE=(navigator.appName.charAt(0)=='M') || (Object.hasOwnProperty.call(window, \"ActiveXObject\") && !window.ActiveXObject);");

					//ie11 do not like previousSibling with the <emtyty></empty> tags.
					re = new Regex("\\.previousSibling");
					if (re.IsMatch(str))
						sb.Replace(".previousSibling", ".previousElementSibling");

					if (str.Contains("<embed "))
					{
						// Only the first width and height in the whole page are scaled, which need
						// not be those on the embed tag; an empty number throws.
						re = new Regex(" width=\"(\\d*)\"");
						if (re.IsMatch(str))
						{
							Match m = re.Match(str);
							int width = System.Convert.ToInt32(m.Groups[1].Value);
							sb.Replace(m.ToString(), string.Format(" width=\"{0}\"", width * 4 / 3));
						}
						re = new Regex(" height=\"(\\d*)\"");
						if (re.IsMatch(str))
						{
							Match m = re.Match(str);
							int height = System.Convert.ToInt32(m.Groups[1].Value);
							sb.Replace(m.ToString(), string.Format(" height=\"{0}\"", height * 2));
						}
					}

					//Point out the missing </input> some pages use.
					re = new Regex("<input ");
					if (re.IsMatch(str))
					{
						string newHtml = sb.ToString();
						int offset = 0;
						// The search starts at offset + 1, so an input tag at index 0 is never
						// visited.
						while ((offset = newHtml.IndexOf("<input ", offset + 1)) >= 0)
						{
							int end = offset;
							while (end < newHtml.Length)
							{
								end++;
								if (end < newHtml.Length && newHtml[end] == '\\')
								{
									end++;
								}
								if (end < newHtml.Length && newHtml[end] == '>')
									break;
							}
							// A self-closed input ending in "/>" gets an explicit closing tag
							// after the first inserted text; the second insert goes before the
							// slash so the first offset stays valid.
							if (end < newHtml.Length && newHtml[end - 1] == '/')
							{
								newHtml = newHtml.Insert(end, string.Format("input"));
								newHtml = newHtml.Insert(end - 1, ">&nbsp;<");
							}
						}
						sb = new System.Text.StringBuilder(newHtml);
					}
				}
			}
			if (this.UseSingleWindow)
			{
				//Only allow single window graphs, do not need this.
				Regex re = new Regex("open_frmw");
				if (re.IsMatch(str))
				{
					// Each call comments out one step of the popup window code so the graph is
					// written into the current document.
					sb.Replace("frmw=open(", "//frmw=open(");
					sb.Replace("if(!frmw.opener)", "//if(!frmw.opener)");
					sb.Replace("var f=frmw.document", "var s= //f=frmw.document");
					sb.Replace("f.open();", "//f.open();");
					sb.Replace("f.write(s);", "document.write(s); //f.write(s);");
					sb.Replace("f.close();", "//f.close();");
					sb.Replace("msg1.innerText", "//msg1.innerText");
					sb.Replace("msg2.innerText", "//msg2.innerText");
					sb.Replace("setTimeout('frmw.", "//setTimeout('frmw.");
				}
				re = new Regex("top.window.opener.location.href=");
				if (re.IsMatch(str))
				{
					//Opening main menu will now load in main window, but will not be broken.
					sb.Replace("top.window.opener.location.href=", "top.window.location.href=");
					sb.Replace("top.window.close();", "");
				}
			}
			if (str.Contains("META HTTP-EQUIV=\"REFRESH\""))
			{
				string localAd = "http://192.168.86.1";
				string remoteAdr = string.IsNullOrEmpty(authority) ?
					string.Format("http://127.0.0.1:{0}", port) : string.Format("http://{0}", authority);
				// Refresh targets pointing at the fixed device address are redirected to the given
				// authority, or to localhost on the port when none is given.
				sb.Replace(localAd, remoteAdr);
			}
			if (str.Contains("(Bootloader)"))
			{
				sb.Replace("Torronix Bus On-board WEB-Server<", "Torronix Bus On-board WEB-Server <br />BOOTLOADER<");
			}
			// apparently already parsed  <= there is no alt for this, or is there (?) (not in jscript anyway)
			if (useHTML5 && str.Contains("this.txdoc=this.txdoc.parseFromString(s,\"text/xml\");"))
				sb.Replace("this.txdoc=this.txdoc.parseFromString(s,\"text/xml\");", "this.txdoc.parseFromString(s,\"text/xml\");");
			//PppNet graphs wants properties instead of methods.
			if (useHTML5 && str.Contains(".document.frames"))
				sb.Replace(".document.frames", ".frames");

			string newStr = sb.ToString();
			buffer = enc.GetBytes(newStr);
			// Assigning len has no effect for the caller; the length is that of the returned
			// array.
			len = buffer.Length;

			return buffer;
		}
		public byte[] FixJS(byte[] buffer, int len, bool useHTML5)
		{
			for (int idx = 0; idx < buffer.Length; idx++)
				if (buffer[idx] == 0x00)
					buffer[idx] = 0x20;
			if (!useHTML5)
				return buffer;
			System.Text.Encoding enc = System.Text.Encoding.UTF8;
			string str = enc.GetString(buffer);


			Regex re;
			//Still do not know why remove this.
			re = new Regex("d\\.clear\\(\\);");
			// Every occurrence is replaced, with no check first.
			str = re.Replace(str, "//d.clear();");

			re = new Regex("(tr|tn|td|nextSibling)(\\.)firstChild");
			if (re.IsMatch(str))
				str = re.Replace(str, "$1.firstElementChild");
			re = new Regex("(tr|tn|td)(\\.)nextSibling");
			if (re.IsMatch(str))
				str = re.Replace(str, "$1.nextElementSibling");
			re = new Regex("tr\\.iref");
			if (re.IsMatch(str))
				str = re.Replace(str, "(tr.iref?tr.iref:tr.getAttribute(\"iref\"))");

			re = new Regex("this.e.getStyle\\(\\)");
			if (re.IsMatch(str))
				str = re.Replace(str, "(!this.e.getStyle?this.e.style:this.e.getStyle())");
			re = new Regex("u.getStyle\\(\\)");
			if (re.IsMatch(str))
				str = re.Replace(str, "(!u.getStyle?u.style:u.getStyle())");

			re = new Regex("isIE=\\(navigator.appName.charAt\\(0\\)=='M'\\);");
			if (re.IsMatch(str))
				str = re.Replace(str, "isIE=(navigator.appName.charAt(0)=='M') || (Object.hasOwnProperty.call(window, \"ActiveXObject\") && !window.ActiveXObject);");

			re = new Regex("setTimeout\\('vl.update\\(\\)',sleepTime\\);");
			if (re.IsMatch(str))
				str = re.Replace(str, "setTimeout('vl.update()',(sleepTime-100)+(vl.v.length*" + PppNet.TimeParameter.UniqueInstance.PppHtmlFixVlItemWait.ToString() + "));");


			if (UseSingleWindow)
			{
				//Contains ppp code, it will fix stuff for us with window settings.
				//If we use different browser, the available screen are probably larger and the code in test-ppp.js have littler to say.
				//If you have graphs open and try to close test-ppp, you will get a error popup.  So we just reopen the main menu
				re = new Regex("window.top.location.reload;");
				if (re.IsMatch(str))
					str = re.Replace(str, "window.top.location.reload();");
				re = new Regex("closemain\\(\\);");
				if (re.IsMatch(str))
					str = re.Replace(str, "window.top.open('','_self','');");
				re = new Regex("parent.window.close\\(\\);");
				if (re.IsMatch(str))
					str = re.Replace(str, "window.top.close();");
			}
			//PppNet graphs wants properties instead of methods.
			re = new Regex("var f=top.document.frames;");
			if (re.IsMatch(str))
				str = re.Replace(str, "var f=top.document.frames; if(!f) f=top.frames;");
			re = new Regex("fms=parent.document.frames;");
			if (re.IsMatch(str))
				str = re.Replace(str, "fms=parent.document.frames; if(!fms) fms=parent.frames; ");
			// apparently already parsed  <= there is no alt for this, or is there (?) (not in jscript anyway)	
			re = new Regex("this.txdoc=this.txdoc.parseFromString\\(s,\"text/xml\"\\);");
			if (re.IsMatch(str))
				str = re.Replace(str, "this.txdoc.parseFromString(s,\"text/xml\");");


			return enc.GetBytes(str);
		}
		public byte[] FixCSS(byte[] buffer, int len, bool useHTML5)
		{
			for (int idx = 0; idx < buffer.Length; idx++)
				if (buffer[idx] == 0x00)
					buffer[idx] = 0x20;

			if (!useHTML5)
				return buffer;
			System.Text.Encoding enc = System.Text.Encoding.UTF8;
			string str = enc.GetString(buffer);
			Regex re = new Regex(" display:inline;");
			str = re.Replace(str, "");

			return enc.GetBytes(str);
		}
		static byte[] ReplaceUrl_Old(byte[] startData, int len, int port)
		{
			//Might contain extra bytes, get request.
			byte[] buffer;

			// Only the first len bytes are kept when the array is larger than the received data.
			if (len != startData.Length)
			{
				buffer = new byte[len];
				Array.Copy(startData, 0, buffer, 0, len);
			}
			else
				buffer = startData;


			System.Text.Encoding enc = System.Text.ASCIIEncoding.ASCII;
			String str = enc.GetString(buffer);

			//No point of update these.
			Regex binaryCheck = new Regex("content-type: text/html", RegexOptions.IgnoreCase);
			if (!binaryCheck.IsMatch(str)) return buffer;

			Regex re = new Regex("content-length: (\\d+)", RegexOptions.IgnoreCase);
			Match match = re.Match(str);
			if (!match.Success)
				return buffer;
			// The header length is adjusted by the change in string length of the body; the
			// header's own digits are not counted, e.g. 999 growing by 1 becomes 1000.
			int lenOrg = Int32.Parse(match.Groups[1].ToString());
			System.Text.StringBuilder sb = new System.Text.StringBuilder(str);

			if (str.Contains("<embed") && !str.Contains("<!DOCTYPE html>"))
			{
				if (str.Contains("\n<html>")) sb.Replace("\n<html>", "\n<!DOCTYPE html>\n<html>");
				else if (str.Contains("<html ")) sb.Replace("\n<html ", "\n<!DOCTYPE html>\n<html ");
			}

			string localAd = "http://192.168.86.1";
			string remoteAdr = string.Format("http://127.0.0.1:{0}", port);
			if (str.Contains("META HTTP-EQUIV=\"REFRESH\""))
			{
				sb.Replace(localAd, remoteAdr);
			}

			int lenNew = lenOrg - str.Length + sb.Length;
			if (lenOrg != lenNew)
			{
				string org = string.Format("Content-Length: {0}", lenOrg);
				string repl = string.Format("Content-Length: {0}", lenNew);
				sb.Replace(org, repl);
			}
			string newStr = sb.ToString();
			buffer = enc.GetBytes(newStr);
			len = buffer.Length;

			//Some server will not close the connection itself, when using browser send request.
			//We might get a limit of what open connections we can have, 
			//but this way we can have multiple browser tabs open.
			Regex auth = new Regex("http.*401.*unauthorized", RegexOptions.IgnoreCase);
			Match authCloseCon = auth.Match(str);
			Regex dm = new Regex("http.*503.*service.*unavailable", RegexOptions.IgnoreCase);
			Match serviceUnavailableLegacy = dm.Match(str);
			if (authCloseCon.Success || serviceUnavailableLegacy.Success)
			{
				//Need at least 2 new bytes in buffer.
				byte[] buffer2 = new byte[len + 2];
				Array.Copy(buffer, 0, buffer2, 0, len);
				// A CR LF pair is appended to 401 and 503 responses.
				buffer2[len] = 0x0D;
				buffer2[len + 1] = 0x0A;
				return buffer2;
			}

			return buffer;
		}

	}
}
