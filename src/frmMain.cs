/*
 * Converts between a plain text list of entries and a binary table file, in either direction, from
 * a small dialog. The radio buttons choose the direction and set the file dialog filters. The
 * convert button checks both paths and then calls ChangeForTxt2Mb or ChangeForMb2Txt. Text to
 * table turns each line into a packed three-byte code header followed by its word bytes via
 * GetChangedInfo, and the reverse method unpacks the same layout. Every byte written to the binary
 * file is bit-inverted, both the 10-byte version header and each record.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace ChangeForMb
{
	public class frmMain : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button btnOld;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtOld;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtNew;
		private System.Windows.Forms.Button btnNew;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.Button btnChangFor;
		private System.Windows.Forms.RadioButton radTxt2Mb;
		private System.Windows.Forms.RadioButton radMbToTxt;

		public frmMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
			this.btnOld = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.txtOld = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.txtNew = new System.Windows.Forms.TextBox();
			this.btnNew = new System.Windows.Forms.Button();
			this.btnChangFor = new System.Windows.Forms.Button();
			this.radTxt2Mb = new System.Windows.Forms.RadioButton();
			this.radMbToTxt = new System.Windows.Forms.RadioButton();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.SuspendLayout();
			// 
			// btnOld
			// 
			this.btnOld.Location = new System.Drawing.Point(296, 40);
			this.btnOld.Name = "btnOld";
			this.btnOld.TabIndex = 0;
			this.btnOld.Text = "浏览";
			this.btnOld.Click += new System.EventHandler(this.btnOld_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(24, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(79, 17);
			this.label1.TabIndex = 1;
			this.label1.Text = "待转换的文件";
			// 
			// txtOld
			// 
			this.txtOld.Location = new System.Drawing.Point(24, 64);
			this.txtOld.Name = "txtOld";
			this.txtOld.Size = new System.Drawing.Size(352, 21);
			this.txtOld.TabIndex = 2;
			this.txtOld.Text = "";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(24, 112);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(79, 17);
			this.label2.TabIndex = 1;
			this.label2.Text = "转换后的文件";
			// 
			// txtNew
			// 
			this.txtNew.Location = new System.Drawing.Point(24, 136);
			this.txtNew.Name = "txtNew";
			this.txtNew.Size = new System.Drawing.Size(352, 21);
			this.txtNew.TabIndex = 2;
			this.txtNew.Text = "";
			// 
			// btnNew
			// 
			this.btnNew.Location = new System.Drawing.Point(296, 112);
			this.btnNew.Name = "btnNew";
			this.btnNew.TabIndex = 0;
			this.btnNew.Text = "浏览";
			this.btnNew.Click += new System.EventHandler(this.btnNew_Click);
			// 
			// btnChangFor
			// 
			this.btnChangFor.Location = new System.Drawing.Point(296, 184);
			this.btnChangFor.Name = "btnChangFor";
			this.btnChangFor.TabIndex = 0;
			this.btnChangFor.Text = "转换";
			this.btnChangFor.Click += new System.EventHandler(this.btnChangFor_Click);
			// 
			// radTxt2Mb
			// 
			this.radTxt2Mb.Location = new System.Drawing.Point(32, 176);
			this.radTxt2Mb.Name = "radTxt2Mb";
			this.radTxt2Mb.Size = new System.Drawing.Size(88, 24);
			this.radTxt2Mb.TabIndex = 3;
			this.radTxt2Mb.Text = "文本到码表";
			this.radTxt2Mb.CheckedChanged += new System.EventHandler(this.ChangeMode_Changed);
			// 
			// radMbToTxt
			// 
			this.radMbToTxt.Location = new System.Drawing.Point(144, 176);
			this.radMbToTxt.Name = "radMbToTxt";
			this.radMbToTxt.Size = new System.Drawing.Size(88, 24);
			this.radMbToTxt.TabIndex = 3;
			this.radMbToTxt.Text = "码表到文本";
			this.radMbToTxt.CheckedChanged += new System.EventHandler(this.ChangeMode_Changed);
			// 
			// frmMain
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.ClientSize = new System.Drawing.Size(400, 221);
			this.Controls.Add(this.radTxt2Mb);
			this.Controls.Add(this.txtOld);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.btnOld);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.txtNew);
			this.Controls.Add(this.btnNew);
			this.Controls.Add(this.btnChangFor);
			this.Controls.Add(this.radMbToTxt);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "王林快码码表转换工具——calribex 制作";
			this.Load += new System.EventHandler(this.frmMain_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new frmMain());
		}

		private void frmMain_Load(object sender, System.EventArgs e)
		{
			// Setting Checked raises CheckedChanged, so ChangeMode_Changed sets both dialog
			// filters before the first browse.
			radTxt2Mb.Checked = true;
		}

		/// <summary>
		/// Both radio buttons share this handler, so one switch raises it twice, once for each
		/// button. Each call clears both paths, so a file picked for the other direction is never
		/// reused.
		/// </summary>
		private void ChangeMode_Changed(object sender, System.EventArgs e)
		{
			txtNew.Text = txtOld.Text = "";

			if (radTxt2Mb.Checked)
			{
				openFileDialog.Filter = "文本文件(*.txt)|*.txt";
				saveFileDialog.Filter = "码表文件(*.mb)|*.mb";
			}
			else
			{
				openFileDialog.Filter = "码表文件(*.mb)|*.mb";
				saveFileDialog.Filter = "文本文件(*.txt)|*.txt";
			}
		}

		private void btnOld_Click(object sender, System.EventArgs e)
		{
			if (openFileDialog.ShowDialog() == DialogResult.OK)
			{
				txtOld.Text = openFileDialog.FileName;
			}
		}

		private void btnNew_Click(object sender, System.EventArgs e)
		{
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				txtNew.Text = saveFileDialog.FileName;
			}
		}

		private void btnChangFor_Click(object sender, System.EventArgs e)
		{
			// The checks run in order and stop at the first failure. Only the source path must
			// exist, because the target is created or overwritten.
			if (txtOld.Text.Trim().Length == 0)
			{
				MessageBox.Show("请输入待转换的文件！");
				return;
			}

			if (txtNew.Text.Trim().Length == 0)
			{
				MessageBox.Show("请输入转换后的文件！");
				return;
			}

			if (!File.Exists(txtOld.Text))
			{
				MessageBox.Show("待转换的文件不存在！");
				return;
			}

			if (radTxt2Mb.Checked)
			{
				this.ChangeForTxt2Mb();
			}
			else
			{
				this.ChangeForMb2Txt();
			}
		}

		private void ChangeForTxt2Mb()
		{
			// Encoding.Default, the system ANSI code page, is used both to read the text and to
			// measure byte counts in the checks below.
			StreamReader sr = new StreamReader(txtOld.Text, System.Text.Encoding.Default);

			String PCODEVER = "";
			// n is the current line number in the text file; it counts a consumed version line
			// too, so error numbers match the file.
			long n = 1;
			String tmp = sr.ReadLine();

			// A first line of exactly five characters is read as an entry, and the default version
			// is used instead, as it is for an empty file.
			if (tmp != null && tmp.Length != 5)	// it must be code version;
			{
				PCODEVER = tmp;
				tmp = sr.ReadLine();
				n++;
			}
			else
			{
				PCODEVER = "软件版5.20";
			}
			
			byte[] bytes = System.Text.Encoding.Default.GetBytes(PCODEVER);

			// The version must encode to exactly 10 bytes, because the table file reserves 10
			// header bytes and ChangeForMb2Txt reads back exactly 10.
			if (bytes.Length != 10)
			{
				MessageBox.Show("版本号不正确！");
				sr.Close();
				return;
			}
			else
			{
				for (int i = 0; i < 10; i++)
				{
					bytes[i] = (byte)~bytes[i];
				}
			}

			Stream s = File.Create(txtNew.Text);
			s.Write(bytes, 0, 10);

			ArrayList arErrorLines = new ArrayList();
			// A line that GetChangedInfo rejects is left out of the output, and its line number is
			// kept for the report.
			while (tmp != null)
			{
				bytes = this.GetChangedInfo(tmp);

				if (bytes == null)
					arErrorLines.Add(n.ToString());
				else
					s.Write(bytes, 0, bytes.Length);

				tmp = sr.ReadLine();
				n++;
			}

			s.Flush();
			s.Close();
			sr.Close();

			// n has moved one past the last line read, so n - 1 is the number of lines read, the
			// version line included.
			string msg = string.Format("转换结束，读取行数：{0}，错误数：{1}。\r\n", n - 1, arErrorLines.Count);
			foreach (string info in arErrorLines)
			{
				msg += info + "\r\n";
			}

			MessageBox.Show(msg);
		}

		/// <summary>
		/// Returns 3 packed header bytes plus the word bytes, all inverted, or null when the line
		/// is not a valid entry.
		/// </summary>
		private byte[] GetChangedInfo(string p_ReadLine)
		{
			if (p_ReadLine.Length < 5)	// It must be error if p_ReadLine.length < 5;
				return null;

			for (int i = 0; i < 4; i++)
			{
				if (" ;/abcdefghijklmnopqrstuvwxyz".IndexOf(p_ReadLine[i]) < 0)
					return null;
			}

			// wordLen counts characters after the code, and twice that many bytes are copied, one
			// two-byte encoding per character; a line with another byte count, or with more
			// characters than the count's four bits hold, is an error.
			int wordLen = p_ReadLine.Length - 4;

			byte[] b = System.Text.Encoding.Default.GetBytes(p_ReadLine);
			if (b.Length != wordLen * 2 + 4 || wordLen > 15)
				return null;
			byte[] bb = new byte[wordLen * 2 + 3];
			byte[] tmp = new byte[4];
			byte[] t = new byte[3];

			for (int i = 0; i < 4; i++)
			{
				tmp[i] = b[i];

				if (tmp[i] == 32)
				{
					tmp[i] = 0;
				}
				else if (tmp[i] == '/')
				{
					tmp[i] = 2;
				}
				else if (tmp[i] == ';')
				{
					tmp[i] = 3;
				}
				else
				{
					// Letters map to 6..31, so every code character fits in 5 bits.
					tmp[i] = (byte)(tmp[i] - 'a' + 6);
				}
			}

			// Each code value takes the top 5 bits of its byte. The fourth code value is split,
			// with its low 3 bits in t2 and its high 2 bits in t1. wordLen's low 3 bits go in t0
			// and bit 3 in t1 bit 2. Example, "abcd" with 2 word characters: t = 50, 57, 65,
			// stored inverted as 205, 198, 190.
			t[0] = (byte)(tmp[0] << 3);
			t[1] = (byte)(tmp[1] << 3);
			t[2] = (byte)(tmp[2] << 3);

			t[2] |= (byte)(tmp[3] & 7);
			t[1] |= (byte)(tmp[3] >> 3);
			t[1] |= (byte)((wordLen & 8) >> 1);
			t[0] |= (byte)(wordLen & 7);

			for (int i = 0; i < 3; i++)
			{
				bb[i] = (byte)~t[i];
			}

			for (int i = 0; i < wordLen * 2; i++)
			{
				bb[i + 3] = (byte)~b[i + 4];
			}

			return (bb);
		}

		private void ChangeForMb2Txt()
		{
			Stream si = File.OpenRead(txtOld.Text);
			Stream so = File.Create(txtNew.Text);

			// 100 bytes is enough, since a record holds at most 15 characters, that is 30 word
			// bytes.
			byte[] bytes = new byte[100];
			si.Read(bytes, 0, 10);

			for (int i = 0; i < 10; i++)
			{
				bytes[i] = (byte)~bytes[i];
			}

			// The decoded version is written as the first text line, followed by CR LF.
			bytes[10] = 13;
			bytes[11] = 10;
			bytes[12] = 0;
			so.Write(bytes, 0, 12);

			byte[] t = new byte[3];
			byte[] b = new byte[4];
			int wordlen = 0;
			while (si.Read(bytes, 0, 3) > 0)
			{
				t[0] = (byte)~bytes[0];
				t[1] = (byte)~bytes[1];
				t[2] = (byte)~bytes[2];

				b[0] = (byte)(t[0] >> 3);
				b[1] = (byte)(t[1] >> 3);
				b[2] = (byte)(t[2] >> 3);

				b[3] = (byte)(t[2] & 7);
				// This reverses the packing in GetChangedInfo, joining t2's low 3 bits with t1's
				// low 2 bits into the fourth code value.
				b[3] |= (byte)((t[1] & 3) << 3);
				wordlen = t[0] & 7;
				wordlen |= (t[1] & 4) << 1;
				// The unpacked value counts characters, and each character is stored as two bytes.
				wordlen *= 2;
				for (int i = 0; i < 4; i++)
				{
					if (b[i] == 0)
					{
						b[i] = 32;
					}
					else if (b[i] == 2)
					{
						b[i] = (byte)'/';
					}
					else if (b[i] == 3)
					{
						b[i] = (byte)';';
					}
					else
					{
						b[i] = (byte)('a' + b[i] - 6);
					}
				}

				so.Write(b, 0, 4);

				si.Read(bytes, 0, wordlen);

				for (int i = 0; i < wordlen; i++)
				{
					bytes[i] = (byte)~bytes[i];
				}

				so.Write(bytes, 0, wordlen);

				// Reusing the buffer for CR LF is safe only because the next loop pass overwrites
				// these bytes with a fresh Read.
				bytes[0] = 13;
				bytes[1] = 10;
				bytes[2] = 0;
				so.Write(bytes, 0, 2);
			}

			so.Flush();
			so.Close();
			si.Close();

			MessageBox.Show("转换结束！");
		}
	}
}
