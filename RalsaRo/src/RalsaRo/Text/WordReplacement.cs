/*
 * Fills placeholders in a .docx template and writes the result as a .docx or, through an external
 * converter, as a PDF. ExtractWordLinks unzips the package to a temp folder and scans
 * document.xml, then numbered footers and headers, collecting {{S:..}}, {{S..}}, {{I:..}},
 * {{V:..}}, {{T:..}} and {{DT:..}} placeholders as WordLink entries without duplicates. The caller
 * sets each link's Value and passes the list to the constructor. Run unzips again, maps
 * relationship ids to targets, and applies image, row table, dynamic table and string replacement
 * to each part in that order. It then repacks the changed parts into a copy of the template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using RalsaRo;

namespace RalsaRo.Text {
	public class WordProcessor {
		/// <summary>
		/// Excel marks {{S..}} tags that have no colon after the S; their path keeps the leading S.
		/// </summary>
		public enum WordTag { String, View, Image, Table, Excel };
		/// <summary>
		/// Path is the text between the tag prefix and the closing braces. After extraction, Value
		/// holds "width:height" in millimetres for images and views and is empty otherwise; the
		/// caller replaces it with a file path (images, views, tables) or the replacement text
		/// (strings).
		/// </summary>
		public class WordLink {
			public WordTag Type;
			public string Path;
			public string Value;
			public WordLink(WordTag type, string path, string value) { Type = type; Path = path;Value = value; }
		}

		/// <summary>
		/// Fixed en-US number format, so float.Parse of sizes does not depend on the current
		/// culture's decimal separator.
		/// </summary>
		private static NumberFormatInfo nfi = new CultureInfo("en-US",false).NumberFormat;

		/// <summary>
		/// Run looks for the PDF converter in this folder.
		/// </summary>
		public static string programPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		/// <summary>
		/// Returns an empty string rather than null when the attribute is missing.
		/// </summary>
		public static string GetValue(XmlNode node, string parameter)
		{
			if (node.Attributes[parameter] != null)
				return (node.Attributes[parameter].Value);
			else
				return ("");
		}

		public static string GetStringValue(XmlNode node, string parameter)
		{
			string value = GetValue(node, parameter);
			string strvalue = "";
			try {
				strvalue = value;
			}catch(Exception) { }
			return (strvalue);
		}

		/// <summary>
		/// Returns the first link with the same type and path. A template tag with no matching link
		/// throws, and Run reports the exception through ErrorMessage.
		/// </summary>
		private string GetValue(WordTag type, String path) {
			foreach(WordLink link in WordLinks) {
				if (link.Type == type && link.Path == path)
					return(link.Value);
			}
			throw new Exception("Link " + path + " of type " + type.ToString() + " not found");
		}

		/// <summary>
		/// The list is stored by reference; each link's Value must be set before Run.
		/// </summary>
		public WordProcessor(List<WordLink> links, string wordfile, string output) {
			WordLinks = links;
			WordFile = wordfile;
			OutputFile = output;
		}

		/// <summary>
		/// Joins the text of all w:t runs, so a placeholder split across runs is still found;
		/// offsets into this string are what ReplaceText expects.
		/// </summary>
		private static string ExtractText(XmlNodeList wts) {
			string text = "";
			foreach (XmlNode wt in wts) {
				text += wt.InnerText;
			}
			return (text);
		}

		/// <summary>
		/// Returns the index just past "{{"+tag, searching from startidx, and sets path to the text
		/// up to the next "}}". It returns -1 if either marker is missing. Example: in "ab{{S:x}}"
		/// with tag "S:", the tag is found at 2, the method returns 6 and path is "x".
		/// </summary>
		private static int ExtractTag(string buffer, string tag, int startidx,out string path) {
			path = "";
			// IndexOf throws for a start index beyond the string's end.
			if (startidx >= buffer.Length)
				return(-1);
			int i;
			i = buffer.IndexOf("{{" + tag, startidx);
			if (i < 0)
				return(-1);
			i += 2 + tag.Length;
			int j = buffer.IndexOf("}}",i);
			if (j < 0)
				return(-1);
			path = buffer.Substring(i, j - i);
			return(i);
		}

		/// <summary>
		/// The first entry for a given type and path wins, together with its size.
		/// </summary>
		private static void AddList(List<WordLink> list, WordLink wl) {
			foreach (WordLink link in list) {
				if (link.Type == wl.Type && link.Path == wl.Path)
					return;
			}
			list.Add(wl);
		}

		/// <summary>
		/// Returns false only when the part is missing, which is what ends the footer and header
		/// loops in ExtractWordLinks.
		/// </summary>
		public static bool ExtractFromFile(ref List<WordLink> links, string tempdir, string docname) {
			string path = Path.Combine(tempdir, docname);
			if (!File.Exists(path))
				return (false);
			XmlDocument doc = new XmlDocument();
			// With no resolver, external DTDs or entities referenced by the part are not fetched.
			doc.XmlResolver = null;
			doc.Load(path);

			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("w",
					 "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
			nsmgr.AddNamespace("wp",
					   "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
			nsmgr.AddNamespace("v","urn:schemas-microsoft-com:vml");
			// For DrawingML pictures, the drawing's whole inner markup, attributes included, is
			// searched for the tag.
			XmlNodeList drawings = doc.SelectNodes("descendant::w:drawing",nsmgr);
			string xpath;
			foreach (XmlNode drawing in drawings) {
				XmlNode extentnode = drawing.SelectSingleNode("descendant::wp:extent",nsmgr);
				string size = "";
				if (extentnode != null && extentnode.Attributes["cx"] != null && extentnode.Attributes["cy"] != null) {
					// Extents are in EMU, 36000 per millimetre; for example, cx 1800000 gives a
					// width of 50.
					int widthmm = (int)float.Parse(extentnode.Attributes["cx"].Value,nfi) / 36000;
					int heightmm = (int)float.Parse(extentnode.Attributes["cy"].Value,nfi) / 36000;
					size = widthmm.ToString() + ":" + heightmm.ToString();
				}
				// An image tag takes precedence over a view tag in the same drawing.
				if (ExtractTag(drawing.InnerXml, "I:", 0,out xpath) > 0)
					AddList(links,new WordLink(WordTag.Image,xpath,size));
				else if (ExtractTag(drawing.InnerXml, "V:", 0,out xpath) >= 0)
					AddList(links,new WordLink(WordTag.View,xpath,size));
			}
			// VML shapes carry the tag in their alt attribute and their size in points in the
			// style attribute.
			drawings = doc.SelectNodes("descendant::w:pict",nsmgr);
			foreach (XmlNode pict in drawings) {
				XmlNodeList shapes = pict.SelectNodes("v:shape",nsmgr);
				foreach(XmlNode shape in shapes) {
					string size = "";
					string style = GetStringValue(shape,"style");
					if (style.Contains("width:") && style.Contains("height:")) {
						// A malformed style, such as a number not followed by "pt;", leaves size
						// empty instead of stopping the scan.
						try {
							string swidth = style.Substring(style.IndexOf("width:") + "width:".Length);
							string sheight = style.Substring(style.IndexOf("height:") + "height:".Length);
							swidth = swidth.Substring(0,swidth.IndexOf("pt;"));
							sheight = sheight.Substring(0,sheight.IndexOf("pt;"));
							int widthmm = (int)(float.Parse(swidth,nfi) * 0.3528f); // 0.3528 mm per point
							int heightmm = (int)(float.Parse(sheight,nfi) * 0.3528f);
							size = widthmm.ToString() + ":" + heightmm.ToString();
						} catch(Exception) {
						}
					}
					if (ExtractTag(GetStringValue(shape,"alt"), "I:", 0, out xpath) > 0)
						AddList(links,new WordLink(WordTag.Image,xpath,size));
					else if (ExtractTag(GetStringValue(shape,"alt"), "V:", 0,out xpath) >= 0)
						AddList(links,new WordLink(WordTag.View,xpath,size));
				}
			}

			// Only the first T: tag of each row is recorded, and only the table name before the
			// colon is kept, so all cells of one table share a single link. A DT: path is kept
			// whole.
			XmlNodeList tables = doc.SelectNodes("descendant::w:tbl", nsmgr);
			foreach (XmlNode table in tables) {
				foreach (XmlNode row in table.SelectNodes("w:tr",nsmgr)) {
					string text = ExtractText(row.SelectNodes("descendant::w:t", nsmgr));
					if (ExtractTag(text, "T:", 0,out xpath) >= 0) {
						if (xpath.Contains(":"))
							xpath = xpath.Substring(0,xpath.IndexOf(':'));
						AddList(links,new WordLink(WordTag.Table,xpath,""));
					} else if (ExtractTag(text, "DT:", 0,out xpath) >= 0) {
						AddList(links,new WordLink(WordTag.Table,xpath,""));
					}
				}
			}

			// Collects {{S..}} tags not followed by a colon as Excel links; for example, {{S12}}
			// becomes path "S12". Each search starts after the previous match, so a tag is not
			// found twice.
			XmlNodeList paragraphs = doc.SelectNodes("descendant::w:p", nsmgr);
			foreach (XmlNode paragraph in paragraphs) {
				string buffer = ExtractText(paragraph.SelectNodes("descendant::w:t", nsmgr));
				int idx = 0;
				while (idx >= 0) {
					idx = ExtractTag(buffer, "S",idx,out xpath);
					if (idx >= 0 && xpath[0] != ':') {
						AddList(links,new WordLink(WordTag.Excel,"S" + xpath,""));
						idx += 5;
					}
				}
			}
			// Second pass over the same paragraphs collects {{S:name}} string placeholders.
			foreach (XmlNode paragraph in paragraphs) {
				string buffer = ExtractText(paragraph.SelectNodes("descendant::w:t", nsmgr));
				int idx = 0;
				while (idx >= 0) {
					idx = ExtractTag(buffer, "S:", idx,out xpath);
					if (idx >= 0) {
						AddList(links,new WordLink(WordTag.String,xpath,""));
						idx += 3;
					}
				}
			}

			return(true);
		}
		
		/// <summary>
		/// Parts are scanned in the order document.xml, footer1, footer2 and so on, then header1
		/// onward. Each numbered series stops at the first missing number, so a missing footer2
		/// stops the scan before footer3. The temp folder is deleted even if scanning throws.
		/// </summary>
		public static List<WordLink> ExtractWordLinks(string wordfile) {
			List<WordLink> links = new List<WordLink>();
			string tempdir = Globals.GetTempFileName(null);
			Directory.CreateDirectory(tempdir);

			try {
				UnZip(wordfile,tempdir);

				ExtractFromFile(ref links, tempdir, "word/document.xml");
				for (int i = 1; ExtractFromFile(ref links, tempdir, "word/footer" + i.ToString() + ".xml"); i++);
				for (int i = 1; ExtractFromFile(ref links, tempdir, "word/header" + i.ToString() + ".xml"); i++);
			} finally {
				Directory.Delete(tempdir, true);
			}

			return(links);
		}

		/// <summary>
		/// Replaces length characters starting at offset start of the joined text with newtext,
		/// editing runs in place so their formatting is kept. left is the offset relative to the
		/// current run. Example: runs "ab{{S:" and "x}}c", start 2, length 7: the first run becomes
		/// "ab" plus newtext, left becomes -4, and the second run loses 3 characters, leaving "c".
		/// </summary>
		private void ReplaceText(XmlNodeList wts, int start, int length, string newtext) {
			int left = start;
			foreach (XmlNode wt in wts) {
				int size = wt.InnerText.Length;
				if (left < 0) { 
					if (left + length > 0)
						wt.InnerText = wt.InnerText.Remove(0,Math.Min(left + length,size));
				} else {
					if (left < size) 
						wt.InnerText = wt.InnerText.Remove(left,Math.Min(length,size - left)).Insert(left,newtext);
				} 
				left -= size;
			}
		}

		/// <summary>
		/// Works like ReplaceText but also returns, in tablenode, the nearest w:tbl above the run
		/// where the replacement starts, or null if there is none.
		/// </summary>
		private void ReplaceTextTable(XmlNodeList wts, int start, int length, string newtext, out XmlNode tablenode) {
			int left = start;
			tablenode = null;
			foreach (XmlNode wt in wts) {
				int size = wt.InnerText.Length;
				if (left < 0) { 
					if (left + length > 0)
						wt.InnerText = wt.InnerText.Remove(0,Math.Min(left + length,size));
				} else {
					if (left < size) {
						tablenode = wt;
						while (tablenode != null && tablenode.Name != "w:tbl")
							tablenode = tablenode.ParentNode;
						wt.InnerText = wt.InnerText.Remove(left,Math.Min(length,size - left)).Insert(left,newtext);
					}
				} 
				left -= size;
			}
			if (tablenode != null && tablenode.Name != "w:tbl")
				tablenode = null;
		}

		/// <summary>
		/// Returns the full path only if it stays under dir, otherwise null; the added trailing
		/// separator keeps a sibling folder such as dir2 from matching dir.
		/// </summary>
		private static string ResolveInside(string dir, string relative) {
			string basePath = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(Path.Combine(dir, relative));
			return full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? full : null;
		}

		/// <summary>
		/// Overwrites the unpacked media file behind each tagged picture with the file named by the
		/// link's Value, so relationship ids and layout stay unchanged and only the image bytes
		/// change.
		/// </summary>
		private void ReplaceImages(Dictionary<string,string> relations, XmlDocument doc, XmlNamespaceManager nsmgr,string tempdir) {

			XmlNodeList drawings = doc.SelectNodes("descendant::w:drawing", nsmgr);
			foreach (XmlNode drawing in drawings) {
				string drawingtext = drawing.InnerXml;
				int embedstart, embedend;
				string embedid, target;
				string path = "",xpath;
				if (ExtractTag(drawingtext, "I:", 0,out xpath) >= 0)
					path = GetValue(WordTag.Image,xpath);
				else if (ExtractTag(drawingtext, "V:",0,out xpath) >= 0)
					path = GetValue(WordTag.View,xpath);
				else
					continue;
				// An empty Value leaves the template picture as it is.
				if (path == "")
					continue;
				embedstart = 0;
				// Walks each embed="id" attribute in the drawing. The first one whose relationship
				// target contains "image" gets the copy; the others are skipped.
				while (true) {
					embedstart = drawingtext.IndexOf("embed=\"", embedstart);
					if (embedstart < 0)
						break;
					embedstart += 7;
					embedend = drawingtext.IndexOf("\"", embedstart);
					embedid = drawingtext.Substring(embedstart, embedend - embedstart);
					if (!relations.ContainsKey(embedid))
						continue;
					target = relations[embedid];
					if (!target.ToLower().Contains("image"))
						continue;
					// Targets are relative to the word folder, so "media/image1.png" becomes
					// tempdir/word/media/image1.png. A target that resolves outside the temp
					// folder is skipped.
					target = ResolveInside(tempdir,"word/" + target);
					if (target == null)
						continue;
					File.Copy(path, target, true);
					break;
				}
			}

			// VML shapes reach their picture through v:imagedata's r:id; each tagged shape inside
			// a pict gets its own copy.
			XmlNodeList picts = doc.SelectNodes("descendant::w:pict", nsmgr);
			foreach (XmlNode pict in picts) {
				XmlNodeList shapes = pict.SelectNodes("v:shape", nsmgr);
				foreach (XmlNode shape in shapes) {
					string alt = GetStringValue(shape,"alt");
					string xpath;
					string path = "";
					if (ExtractTag(alt, "I:",  0,out xpath) >= 0)
						path = GetValue(WordTag.Image,xpath);
					else if(ExtractTag(alt, "V:",  0,out xpath) >= 0)
						path = GetValue(WordTag.View,xpath);
					else
						continue;
					if (path == "")
						continue;
					XmlNode imagedata = shape.SelectSingleNode("v:imagedata", nsmgr);
					// A shape without imagedata gets id "", which is never a key, because Run
					// stores only non-empty ids.
					string id = (imagedata == null) ? "" : GetStringValue(imagedata,"r:id");
					if (!relations.ContainsKey(id))
						continue;
					string target = relations[id];
					if (!target.ToLower().Contains("image"))
						continue;
					target = ResolveInside(tempdir,"word/" + target);
					if (target == null)
						continue;
					File.Copy(path, target, true);
				}
			}
		}

		/// <summary>
		/// Reads a semicolon-separated file into rows of trimmed cells. Empty fields are dropped,
		/// so "a;;b" gives two cells, and blank lines give no row. A missing file throws.
		/// </summary>
		private List<List<string>> LoadTable(string filename) {
			List<List<string>> table = new List<List<string>>();
			if (!File.Exists(filename))
				throw new Exception("File not found: " + filename);
			foreach (string strline in File.ReadAllLines(filename)) {
				List<string> line = new List<string>();
				foreach (string element in strline.Split(new char[] { ';' },StringSplitOptions.RemoveEmptyEntries))
					line.Add(element.Trim());
				if (line.Count > 0)
					table.Add(line);
			}
			return (table);
		}

		/// <summary>
		/// The first letter of text picks the column ('a' is 0, 'b' is 1); an out-of-range row or
		/// column gives "".
		/// </summary>
		private string GetTableElement(List<List<string>> table, string text, int row) {
			if (row < 0 || row >= table.Count)
				return ("");
			List<string> line = table[row];
			int column = text[0] - 'a';
			if (column < 0 || column >= line.Count)
				return ("");
			return(line[column]);
		}

		/// <summary>
		/// Expands each row that holds {{T:name:cell}} tags into one copy per data row of its
		/// largest referenced table. Tables are taken outermost first: the list is reversed
		/// document order and is popped from the end.
		/// </summary>
		private void ReplaceTables(XmlDocument doc, XmlNamespaceManager nsmgr) {

			XmlNodeList tables = doc.SelectNodes("descendant::w:tbl",nsmgr);
			List<XmlNode> tablelist = new List<XmlNode>();
			foreach (XmlNode table in tables)
				tablelist.Insert(0,table);

			while (tablelist.Count > 0) {
				XmlNode table = tablelist[tablelist.Count - 1];
				tablelist.RemoveAt(tablelist.Count - 1);
				bool removenode = false;
				XmlNodeList subtables = table.SelectNodes("descendant::w:tbl",nsmgr);
				bool readonlysubtable = false;
				foreach (XmlNode subtable in subtables) {
					readonlysubtable |= subtable.IsReadOnly;
				}
				foreach (XmlNode row in table.SelectNodes("w:tr",nsmgr)) {
					Dictionary<string,List<List<string>>> rowtables = new Dictionary<string,List<List<string>>>();
					string rowtext = ExtractText(row.SelectNodes("descendant::w:t",nsmgr));
					int idx = 0;
					// First scan loads each named table once. A link with an empty Value loads
					// nothing, and a row that loads no table is left untouched.
					while (idx >= 0) {
						string xpath;
						idx = ExtractTag(rowtext,"T:",idx,out xpath);
						if (idx < 0)
							break;
						if (xpath.Contains(":")) {
							string tablename = xpath.Substring(0,xpath.IndexOf(':'));
							if (!rowtables.ContainsKey(tablename)) {
								string value = GetValue(WordTag.Table,tablename);
								if (value != "")
									rowtables[tablename] = LoadTable(value);
							}
						}
					}
					if (rowtables.Count < 1)
						continue;
					// A table with fewer rows than maxcount gives empty cells in the extra copies.
					int maxcount = 0;
					foreach (List<List<string>> mytable in rowtables.Values) {
						maxcount = Math.Max(maxcount,mytable.Count);
					}
					List<XmlNode> rowlist = new List<XmlNode>();
					string origrowtxt = rowtext;
					bool changed = false;
					// Each copy starts from the original text and a fresh clone, so offsets in
					// rowtext and newwts stay aligned. idx points past "{{T:", so idx-4 is the
					// start of the tag. For example, "{{T:p:b}}" at offset 0 gives idx 4 and
					// length 9.
					for (int i = 0; i < maxcount; i++) {
						XmlNode newrow = row.Clone();
						XmlNodeList newwts = newrow.SelectNodes("descendant::w:t", nsmgr);
						rowtext = origrowtxt;
						idx = 0;
						while (idx >= 0) {
							string xpath;
							idx = ExtractTag(rowtext,"T:",idx,out xpath);
							// When no tag is found, xpath is empty and colon is -1; a tag without
							// a cell part also stops the scan.
							int colon = xpath.IndexOf(':');
							if (idx < 0 || colon < 0 || xpath.Length <= colon + 1)
								break;
							string mytable = xpath.Substring(0,colon);
							string mycell = xpath.Substring(colon + 1).ToLower();
							if (rowtables.ContainsKey(mytable)) {
								string newtext = GetTableElement(rowtables[mytable],mycell,i);
								int length = xpath.Length + 2 + 2 + 2; // xpath + {{ + T: + }}
								XmlNode tablenode; 
								// A clone has no parent, so tablenode is non-null only for a tag
								// inside a table nested in the row; changed records any
								// replacement outside such nested tables.
								ReplaceTextTable(newwts,idx-4,length,newtext,out tablenode);
								changed |= (tablenode == null);
								rowtext = rowtext.Remove(idx-4,length).Insert(idx-4,newtext);
								// Continues after the inserted text so it is not searched again;
								// idx 4 with newtext "abc" gives 3.
								idx = idx + newtext.Length - 4;
							}
						}
						rowlist.Add(newrow);
					}
					// The row is replaced by its copies, kept in order. When maxcount is 0, the
					// row is simply removed.
					if (changed || maxcount == 0) {
						removenode = changed;
						XmlNode previousrow = row;
						foreach (XmlNode newrow in rowlist) {
							row.ParentNode.InsertAfter(newrow,previousrow);
							previousrow = newrow;
						}
						row.ParentNode.RemoveChild(row);
					}
				} 
				// Nested tables that went out with a replaced row are dropped from the work list;
				// their copies already have their tags filled.
				if (removenode) {
					foreach (XmlNode subtable in subtables)
						tablelist.Remove(subtable);
				}
			}
		}

		/// <summary>
		/// Replaces the three cells at colidx-1, colidx and colidx+1 with clones of basecell, which
		/// defaults to the cell at colidx, so the row ends with newwidth cells. Example: 5 cells
		/// and newwidth 4 give 2 clones added and 3 cells removed. colidx must be at least 1.
		/// </summary>
		static void ExpandRow(XmlNode row, int colidx, int newwidth, XmlNode basecell, XmlNamespaceManager nsmgr) {
			XmlNodeList cells = row.SelectNodes("w:tc", nsmgr);
			if (cells.Count <= colidx + 1)
				return;
			if (basecell == null)
				basecell = cells[colidx];
			int size = newwidth - (cells.Count - 3);
			for (int i = 0; i < size; i++)
				row.InsertBefore(basecell.Clone(),cells[colidx]);
			row.RemoveChild(cells[colidx - 1]);
			row.RemoveChild(cells[colidx]);
			row.RemoveChild(cells[colidx + 1]);
		}

		/// <summary>
		/// Rebuilds each table that has a {{DT:name}} tag in an inner cell into one row and column
		/// per data row and cell of the named file. The 3x3 block around the tag is replaced by
		/// copies of the tag's row and cell.
		/// </summary>
		private void ReplaceDynTables(XmlDocument doc, XmlNamespaceManager nsmgr) {
			XmlNodeList tables = doc.SelectNodes("descendant::w:tbl",nsmgr);
			foreach (XmlNode table in tables) {
				List<List<string>> mytable = null;
				int tablepos = -1;
				int colpos = -1;
				int numcols = -1;
				XmlNode togglerow = null;
				XmlNode togglecell = null;
				XmlNodeList rows = table.SelectNodes("w:tr",nsmgr);
				for (int j = 0; j < rows.Count && tablepos < 0; j++) {
					XmlNode row = rows[j];
					XmlNodeList cells = row.SelectNodes("w:tc",nsmgr);
					numcols = Math.Max(cells.Count,numcols);
					for (int i = 0; i < cells.Count && colpos < 0; i++) {
						string xpath;
						string celltxt = ExtractText(cells[i].SelectNodes("descendant::w:t",nsmgr));
						int start = ExtractTag(celltxt,"DT:",0,out xpath);
						if (start >= 0) {
							string path = GetValue(WordTag.Table,xpath);
							// A tag in the first or last row or column is not used as a template
							// and is left as text.
							if (path != "" && j > 0 && j < rows.Count - 1 && i > 0 && i < cells.Count - 1) {
								mytable = LoadTable(path);
								tablepos = j;
								colpos = i;
								togglerow = rows[j].Clone();
								togglecell = cells[i].Clone();
								// Turns "{{DT:name}}" in the cloned cell into the marker "{{DT}}".
								// For "{{DT:p}}", start is 5, so the two characters ":p" are
								// removed from offset 4.
								ReplaceText(togglecell.SelectNodes("descendant::w:t",nsmgr),start - 1,xpath.Length + 1,"");
							}
						}
					}
				}
				if (mytable != null) {
					int columncount = 0;
					foreach (List<string> row in mytable) {
						columncount = Math.Max(columncount,row.Count);
					}
					foreach (XmlNode row in rows) {
						ExpandRow(row,colpos,columncount,null,nsmgr);
					}
					ExpandRow(togglerow,colpos,columncount,togglecell,nsmgr);
					// The rows left outside the removed three, plus these copies, equal the data
					// row count; for example, 5 rows and 4 data rows give 2 copies.
					for (int i = 0; i < mytable.Count - (rows.Count - 3); i++)
						table.InsertBefore(togglerow.Clone(),rows[tablepos]);
					table.RemoveChild(rows[tablepos - 1]);
					table.RemoveChild(rows[tablepos]);
					table.RemoveChild(rows[tablepos + 1]);
					// Rows are re-read so that row i pairs with data row i. Any cell that still
					// contains {{dt}}, in any case, gets the data cell at the same position.
					rows = table.SelectNodes("w:tr",nsmgr);
					for (int i = 0; i < rows.Count; i++) {
						XmlNode row = rows[i];
						if (i >= mytable.Count)
							continue;
						XmlNodeList cells = rows[i].SelectNodes("w:tc",nsmgr);
						for (int j = 0; j < cells.Count; j++) {
							XmlNode cell = cells[j];
							if (j >= mytable[i].Count)
								continue;
							XmlNodeList wts = cells[j].SelectNodes("descendant::w:t", nsmgr);
							int cellstart = ExtractText(wts).ToLower().IndexOf("{{dt}}");
							if (cellstart >= 0)
								ReplaceText(wts,cellstart,6,mytable[i][j]);
						}
					}
				}
			}
		}

		/// <summary>
		/// Replaces tags one at a time, re-reading the paragraph after each, until none remain. The
		/// closing braces must lie within 100 characters of the start for strings and 10 for Excel
		/// tags; otherwise the paragraph's remaining tags are left.
		/// </summary>
		private void ReplaceStrings(XmlDocument doc, XmlNamespaceManager nsmgr) {
			XmlNodeList paragraphs = doc.SelectNodes("descendant::w:p", nsmgr);
			foreach (XmlNode paragraph in paragraphs) {
				XmlNodeList wts = paragraph.SelectNodes("descendant::w:t", nsmgr);
				bool loop = true;
				while (loop) {
					string paragraphtext = ExtractText(wts);
					int start = paragraphtext.IndexOf("{{S:");
					int end = start >= 0 && start < paragraphtext.Length ? paragraphtext.IndexOf("}}",start) : -1;
					if (start >= 0 && end >= 0 && end < start + 100) {
						string newtext = GetValue(WordTag.String,paragraphtext.Substring(start + 4, end - start - 4));
						ReplaceText(wts,start, (end + 2) - start,newtext);
					} else {
						loop = false;
					}
				}
			}
		
			// This pass must follow the {{S: pass, because "{{S" also matches "{{S:" tags.
			paragraphs = doc.SelectNodes("descendant::w:p", nsmgr);
			foreach (XmlNode paragraph in paragraphs) {
				XmlNodeList wts = paragraph.SelectNodes("descendant::w:t", nsmgr);
				bool loop = true;
				while (loop) {
					string paragraphtext = ExtractText(wts);
					int start = paragraphtext.IndexOf("{{S");
					int end = start >= 0 && start < paragraphtext.Length ? paragraphtext.IndexOf("}}",start) : -1;
					if (start >= 0 && end >= 0 && end < start + 10) {
						// The substring keeps the S, matching the path stored at extraction:
						// "{{S12}}" looks up "S12".
						string newtext = GetValue(WordTag.Excel,paragraphtext.Substring(start + 2, end - start - 2));
						ReplaceText(wts,start, (end + 2) - start,newtext);
					} else {
						loop = false;
					}
				}
			}
		}

		/// <summary>
		/// Saves the part in place and returns false if it is missing. Because strings are replaced
		/// after the table passes, {{S..}} tags inside repeated rows are filled in every copy.
		/// </summary>
		private bool ProcessFile(Dictionary<string,string> relations, string tempdir, string docname) {
			string path = Path.Combine(tempdir, docname);
			if (!File.Exists(path))
				return(false);
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(path);
			
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("w", 
				"http://schemas.openxmlformats.org/wordprocessingml/2006/main");
			nsmgr.AddNamespace("v","urn:schemas-microsoft-com:vml");

			ReplaceImages(relations, doc, nsmgr,tempdir);
			ReplaceTables(doc, nsmgr);
			ReplaceDynTables(doc, nsmgr);
			ReplaceStrings(doc, nsmgr);
			
			doc.Save(path);

			return(true);
		}

		private List<WordLink> WordLinks;
		public string WordFile;
		public string OutputFile;
		/// <summary>
		/// Empty after a successful Run; otherwise it holds the message of the exception that
		/// stopped Run.
		/// </summary>
		public string ErrorMessage;

		/// <summary>
		/// Errors are caught into ErrorMessage rather than thrown, and the temp folder is deleted
		/// once it has been created.
		/// </summary>
		public void Run() {
			ErrorMessage = "";
			string tempdir = "";
			try {
				if (WordFile == null || WordFile == "")
					throw (new Exception("a Word file must be supplied"));
				if (!File.Exists(WordFile))
					throw (new Exception(WordFile + " not found"));

				tempdir = Globals.GetTempFileName(null);
				Directory.CreateDirectory(tempdir);

				Dictionary<string,string> relations = new Dictionary<string,string>();

                UnZip(WordFile, tempdir);

                // Only the main document's relationships are read; headers and footers are
                // processed with this same map.
                string relfile = Path.Combine(tempdir, "word/_rels/document.xml.rels");

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(relfile);
				XmlNamespaceManager nsa = new XmlNamespaceManager(doc.NameTable);
				// The namespace is taken from the root element, so the XPath matches whatever
				// namespace the relationships file uses.
				nsa.AddNamespace("pf", doc.DocumentElement.NamespaceURI);
				XmlNodeList nodes = doc.SelectNodes("/pf:Relationships/pf:Relationship", nsa);
				foreach (XmlNode node in nodes) {
					string id = GetStringValue(node,"Id");
					string target =GetStringValue(node,"Target");
					if (id != "" && target != "")
						relations[id] = target;
				}

				ProcessFile(relations, tempdir, "word/document.xml");
				for (int i = 1; ProcessFile(relations, tempdir, "word/footer" + i.ToString() + ".xml"); i++);
				for (int i = 1; ProcessFile(relations, tempdir, "word/header" + i.ToString() + ".xml"); i++);

				// PDF output is first repacked to a .docx beside the temp folder and then
				// converted; any text on the converter's standard error counts as failure.
				if (Path.GetExtension(OutputFile).ToLower() == ".pdf") {
					string fn = tempdir + ".docx";
					UpdatePackage(WordFile,fn,tempdir);

					ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(programPath, "Word2Pdf.exe"), "\"" + fn + "\" \"" + OutputFile + "\"");
					psi.UseShellExecute = false;

					psi.ErrorDialog = false;
					psi.CreateNoWindow = true;
					psi.RedirectStandardError = true;
					psi.WorkingDirectory = Environment.CurrentDirectory;

					string errmsg;
					using (Process p = Process.Start(psi)) {
						// ReadToEnd blocks until the converter closes its error stream.
						errmsg = p.StandardError.ReadToEnd();
					}
					try {
					File.Delete(fn);
					} catch(Exception) { }
					if (errmsg != "")
						throw(new Exception(errmsg));
				} else {
					UpdatePackage(WordFile,OutputFile,tempdir);
				}

				return;

			} catch (Exception e) {
				ErrorMessage = e.Message;
				return;
			} finally {
				try {
					if (tempdir != "")
						Directory.Delete(tempdir, true);
				} catch (Exception) { }
			}
		}

		/// <summary>
		/// Writes each package part to dir under its URI without the leading slash, so
		/// /word/document.xml becomes dir/word/document.xml. File.OpenWrite does not truncate
		/// existing files, so dir should be new.
		/// </summary>
		public static void UnZip(string zipfile, string dir) {
            using (ZipPackage hDoc = (ZipPackage)Package.Open(zipfile, FileMode.Open, FileAccess.Read)) {
                foreach(PackagePart part in hDoc.GetParts()) {
                    string filename = Path.Combine(dir, part.Uri.OriginalString.Substring(1));

                    if (!Directory.Exists(Path.GetDirectoryName(filename)))
                        Directory.CreateDirectory(Path.GetDirectoryName(filename));

                    using(Stream source = part.GetStream(FileMode.Open, FileAccess.Read))
                    using (Stream dest = File.OpenWrite(filename)) {
                        byte[] buff = new byte[1024];
                        int l;
                        while((l = source.Read(buff,0,buff.Length)) > 0) {
                            dest.Write(buff,0,l);
                        }
                    }

                }
            }
        }

		/// <summary>
		/// Parts with no unpacked file keep their original bytes, and files in dir that are not
		/// parts are ignored.
		/// </summary>
		public static void UpdatePackage(string srcfile, string dstfile, string dir) {
            File.Copy(srcfile, dstfile,true);

            using (ZipPackage hDoc = (ZipPackage)Package.Open(dstfile, FileMode.Open, FileAccess.ReadWrite)) {
                foreach (PackagePart part in hDoc.GetParts()) {
                    string filename = Path.Combine(dir, part.Uri.OriginalString.Substring(1));

                    if (!File.Exists(filename))
                        continue;

                    // FileMode.Create discards the part's old content before writing.
                    using (Stream source = part.GetStream(FileMode.Create))
                    using (Stream dest = File.OpenRead(filename)) {
                        byte[] buff = new byte[1024];
                        int l;
                        while ((l = dest.Read(buff, 0, buff.Length)) > 0) {
                            source.Write(buff, 0, l);
                        }
                    }

                }
            }


        }
	}
}
