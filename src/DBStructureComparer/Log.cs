/*
 * Keeps an ordered list of text lines, each paired with a color, filled during a comparison run.
 * It writes the list either as plain text, which drops the colors, or as RTF through a
 * RichTextBox, which keeps them. Both save methods go through PreparePath, which deletes an
 * existing file or finds a free numbered name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace DBStructureComparer {
    public class Log:List<KeyValuePair<string,Color>>{


			private string Repeat(string c, int count) {
				string s = string.Empty;
				for(int i=0; i<count; i++) {
					s+=c;
				}
				return s;
			}

			/// <summary>
			/// Pads the heading with dashes to 100 characters, so 16 characters of content give a
			/// 22-character prefix and 78 dashes. A prefix longer than 100 gets no dashes.
			/// </summary>
			public void AddSubParagraphBegin(string content) {
				string prefix = Repeat(" ", 2) + content + " \\/ ";
				base.Add(new KeyValuePair<string, Color>(prefix + Repeat("-", 100 - prefix.Length), Color.Black));
			}
			/// <summary>
			/// Uses the same layout as the opening line, plus a trailing newline that leaves a
			/// blank line after the section.
			/// </summary>
			public void AddSubParagraphEnd(string content) {
				string prefix = Repeat(" ", 2) + content + " /\\ ";
				base.Add(new KeyValuePair<string, Color>(prefix + Repeat("-", 100 - prefix.Length)+"\n", Color.Black));
			}
			
			public void Add(string content) {
				base.Add(new KeyValuePair<string, Color>(Repeat(" ", 4) + content, Color.Black));
			}
			public void Add(string content, Color c) {
        base.Add(new KeyValuePair<string, Color>(Repeat(" ", 4) + content, c));
    	}
			/// <summary>
			/// Error lines are red and other lines green, both indented four spaces.
			/// </summary>
			public void Add(string content, bool isError) {
				if(isError){
					this.Add(content,Color.Red);
				}else{
					this.Add(content,Color.Green);
				}
			}
			public void AddPlain(string content) {
				base.Add(new KeyValuePair<string, Color>(content, Color.Black));
			}
			public void AddParagraph(string content) {
				StringBuilder sb = new StringBuilder();
				sb.AppendLine();
				sb.AppendLine();
				sb.AppendLine(Repeat("#", 80));
				sb.AppendLine(content);
				sb.Append(Repeat("#", 80));
				base.Add(new KeyValuePair<string, Color>(sb.ToString(), Color.Black));
			}


			/// <summary>
			/// With overwrite set, the existing file is deleted. Otherwise numbers are appended
			/// until a free name is found: log.txt becomes log1.txt, then log2.txt.
			/// </summary>
			private string PreparePath(string path,bool overwrite) {
				string dest = path;
				
				if (File.Exists(dest)) {
					if (overwrite) {
						File.Delete(dest);
					}else {
						int i = 1;
						while (File.Exists(dest)) {
							dest = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + i + Path.GetExtension(path));
							i++;
						}
					}
				}
				return dest;
			}
			public bool SaveToTextFile(ref string path,bool overwrite) {
				string dest = this.PreparePath(path,overwrite);
				if(Directory.Exists(Path.GetDirectoryName(path))){
					using (StreamWriter sw = File.CreateText(dest)) {
						foreach (var item in this) {
							sw.WriteLine(item.Key);
						}
						sw.Close();
					}
				}
				// Success means the destination file exists afterwards; path then names the file
				// actually written.
				if(File.Exists(dest)){
					path = dest;
					return true;
				}
				return false;
			}
			public bool SaveToRtfFile(ref string path,bool overwrite) {
				string dest = this.PreparePath(path,overwrite);
				if(Directory.Exists(Path.GetDirectoryName(path))){
					RichTextBox rtb = new RichTextBox();
					foreach(var item in this){
						int start = rtb.TextLength;
						rtb.AppendText(item.Key+"\n");
						// Selects only the entry's own text, not the added newline, before
						// coloring it.
						rtb.Select(start, item.Key.Length);
						rtb.SelectionColor = item.Value;
					}
					rtb.SaveFile(dest);
					rtb.Dispose();
				}
				if(File.Exists(dest)){
					path = dest;
					return true;
				}
				return false;
			}
			
			
    }
}
