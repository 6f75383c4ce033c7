/*
 * These tests drive a real frmMain window and check the files its conversions write. xUnit builds
 * a new instance for each test, so every test gets its own shown form and its own temp directory,
 * and both are removed in Dispose. Controls are looked up by name and the private file dialogs are
 * read by reflection. Click presses a button while a timer answers whatever modal forms the press
 * raises. It also counts those forms in boxes, so tests can assert how many message boxes a
 * conversion showed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ChangeForMb;
using Xunit;

public class frmMainTests : IDisposable
{
	/// <summary>
	/// Test text files are written and read in code page 936, so their bytes line up with the
	/// expected .mb bytes.
	/// </summary>
	static readonly Encoding Gbk = Encoding.GetEncoding(936);

	// "测试版1.00", then the entries "ab  中文" and "z;/y一二三四五六七八", all bit-inverted.
	static readonly byte[] Mb = {
		77, 29, 53, 43, 79, 25, 206, 209, 207, 207,
		205, 199, 255, 41, 47, 49, 59,
		7, 224, 233, 45, 68, 73, 1, 55, 2, 52, 59, 49, 26, 62, 6, 57, 32, 79, 52 };

	readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	readonly frmMain form = new frmMain();
	/// <summary>
	/// Adds up across every Click in one test, so the asserted counts cover all conversions that
	/// test ran.
	/// </summary>
	int boxes;

	public frmMainTests()
	{
		Directory.CreateDirectory(dir);
		// The form is shown because Button.PerformClick does nothing unless the button can be
		// selected, and that needs it visible.
		form.Show();
	}

	public void Dispose()
	{
		form.Close();
		Directory.Delete(dir, true);
	}

	T Control<T>(string name) where T : Control
	{
		// Only the form's direct children are searched, so a control nested in a container comes
		// back null.
		return (T)form.Controls[name];
	}

	FileDialog Dialog(string name)
	{
		// GetField returns null for an unknown name, which makes this throw
		// NullReferenceException.
		return (FileDialog)typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	// Clicks a button while a timer on this thread answers each modal box or dialog it raises.
	void Click(string button, Action<Form> answer)
	{
		// The timer keeps ticking while a form stays open, so this set makes sure each form is
		// answered only once.
		var seen = new HashSet<Form>();
		using (var timer = new Timer { Interval = 50 })
		{
			// Ticks still arrive during PerformClick, because each modal form runs its own message
			// loop on this thread.
			timer.Tick += delegate
			{
				// The list is copied first because answering can close forms and change OpenForms
				// mid-loop.
				foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
					if (f != form && seen.Add(f))
					{
						boxes++;
						answer(f);
					}
			};
			timer.Start();
			Control<Button>(button).PerformClick();
		}
	}

	void Convert(string source, string target)
	{
		Control<TextBox>("txtOld").Text = source;
		Control<TextBox>("txtNew").Text = target;
		Click("btnChangFor", f => f.Close());
	}

	string PathOf(string name)
	{
		return Path.Combine(dir, name);
	}

	[Fact]
	public void OpensInTextToMbMode()
	{
		Assert.True(Control<RadioButton>("radTxt2Mb").Checked);
		Assert.Equal("文本文件(*.txt)|*.txt", Dialog("openFileDialog").Filter);
		Assert.Equal("码表文件(*.mb)|*.mb", Dialog("saveFileDialog").Filter);
	}

	[Fact]
	public void ChangingDirectionClearsPathsAndSwapsFilters()
	{
		Control<TextBox>("txtOld").Text = "a.txt";
		Control<TextBox>("txtNew").Text = "a.mb";
		Control<RadioButton>("radMbToTxt").Checked = true;

		Assert.Equal("", Control<TextBox>("txtOld").Text);
		Assert.Equal("", Control<TextBox>("txtNew").Text);
		Assert.Equal("码表文件(*.mb)|*.mb", Dialog("openFileDialog").Filter);
		Assert.Equal("文本文件(*.txt)|*.txt", Dialog("saveFileDialog").Filter);
	}

	[Fact]
	public void BrowseButtonsFillThePaths()
	{
		File.WriteAllText(PathOf("a.txt"), "");
		Dialog("openFileDialog").FileName = PathOf("a.txt");
		Dialog("saveFileDialog").FileName = PathOf("a.mb");
		// Pressing the accept button takes the FileName preset above.
		Click("btnOld", f => ((Button)f.AcceptButton).PerformClick());
		Click("btnNew", f => ((Button)f.AcceptButton).PerformClick());

		Assert.Equal(PathOf("a.txt"), Control<TextBox>("txtOld").Text);
		Assert.Equal(PathOf("a.mb"), Control<TextBox>("txtNew").Text);
	}

	[Fact]
	public void TextToMbWritesHeaderAndEntriesAndSkipsBadLines()
	{
		// Going by Mb, only lines one, two and five reach the output; the other lines are dropped,
		// and the conversion raises just one box.
		File.WriteAllText(PathOf("a.txt"), "测试版1.00\r\nab  中文\r\nAb  错误\r\nab  a中\r\nz;/y一二三四五六七八\r\nab  一二三四五六七八九十一二三四五六\r\n", Gbk);
		Convert(PathOf("a.txt"), PathOf("a.mb"));

		Assert.Equal(Mb, File.ReadAllBytes(PathOf("a.mb")));
		Assert.Equal(1, boxes);
	}

	[Fact]
	public void TextToMbReadsAFiveCharacterFirstLineAsAnEntry()
	{
		File.WriteAllText(PathOf("a.txt"), "a   中\r\n", Gbk);
		// No header line is given, so the expected output starts with a different header and the
		// line is kept as an entry.
		Convert(PathOf("a.txt"), PathOf("a.mb"));

		// "软件版5.20", then code "a   " with one character.
		Assert.Equal(new byte[] { 55, 18, 67, 1, 79, 25, 202, 209, 205, 207, 206, 255, 255, 41, 47 },
			File.ReadAllBytes(PathOf("a.mb")));
	}

	[Fact]
	public void TextToMbTakesAFileWithoutEntriesAndRefusesABadVersion()
	{
		File.WriteAllText(PathOf("a.txt"), "测试版1.00\r\n", Gbk);
		Convert(PathOf("a.txt"), PathOf("a.mb"));
		// A header with no entries yields only the first 10 bytes of Mb.
		Assert.Equal(Mb.Take(10), File.ReadAllBytes(PathOf("a.mb")));

		File.WriteAllText(PathOf("b.txt"), "");
		Convert(PathOf("b.txt"), PathOf("b.mb"));
		// Even an empty source still gives a 10-byte file.
		Assert.Equal(10, File.ReadAllBytes(PathOf("b.mb")).Length);

		File.WriteAllText(PathOf("c.txt"), "版本1\r\nab  中文\r\n", Gbk);
		Convert(PathOf("c.txt"), PathOf("c.mb"));
		Assert.False(File.Exists(PathOf("c.mb")));
		// One box for each of the three conversions, and the bad version leaves no output file.
		Assert.Equal(3, boxes);
	}

	[Fact]
	public void MbToTextGivesTheTextBack()
	{
		File.WriteAllBytes(PathOf("a.mb"), Mb);
		Control<RadioButton>("radMbToTxt").Checked = true;
		Convert(PathOf("a.mb"), PathOf("a.txt"));

		Assert.Equal("测试版1.00\r\nab  中文\r\nz;/y一二三四五六七八\r\n", File.ReadAllText(PathOf("a.txt"), Gbk));
	}

	[Fact]
	public void RefusesEmptyOrMissingPaths()
	{
		Convert("", PathOf("a.mb"));
		// A whitespace-only path is refused like an empty one, and the third call fails because
		// a.txt was never created.
		Convert(PathOf("a.txt"), " ");
		Convert(PathOf("a.txt"), PathOf("a.mb"));

		Assert.Equal(3, boxes);
		Assert.Empty(Directory.GetFiles(dir));
	}
}
