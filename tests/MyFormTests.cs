/*
 * Drives a shown MyForm through its real UI instead of calling its members. Helpers pump window
 * messages so the form's once-a-second clipboard timer can tick, read the single ListBox's rows,
 * find menu items by their Japanese text, and raise the list's protected mouse handlers by
 * reflection. File dialogs are answered by a helper timer, which keeps ticking inside the modal
 * dialog's message loop. Tests run one at a time because they share the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// All tests share one display and one clipboard.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MyFormTests
{
    // Shows the form and lets its first clipboard tick pass, as after a real start.
    static MyForm Start()
    {
        var form = new MyForm();
        form.Show();
        // Pumping before returning lets the first tick see the clipboard as it was at start, which
        // the first test expects to be left out of the list.
        Pump();
        return form;
    }

    // The timer ticks once a second: pump messages for a little more than that.
    static void Pump()
    {
        var watch = Stopwatch.StartNew();
        // 1300 ms covers one 1000 ms tick with 300 ms to spare, and DoEvents dispatches the timer
        // messages that arrive meanwhile.
        while (watch.ElapsedMilliseconds < 1300)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Single looks only at the form's direct children and throws unless exactly one ListBox is
    /// among them.
    /// </summary>
    static ListBox List(Form form) => form.Controls.OfType<ListBox>().Single();

    static string[] Rows(Form form) => List(form).Items.Cast<object>().Select(item => item.ToString()).ToArray();

    static MyForm StartWith(params string[] rows)
    {
        var form = Start();
        // The rows are added after the first tick has passed, so they skip the clipboard path
        // entirely.
        List(form).Items.AddRange(rows);
        return form;
    }

    /// <summary>
    /// The menu must match exactly, but the item only by prefix, because an item's text can carry a
    /// suffix such as " (ON)".
    /// </summary>
    static ToolStripMenuItem Menu(Form form, string menu, string item) =>
        form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == menu)
            .DropDownItems.OfType<ToolStripMenuItem>().Single(m => m.Text.StartsWith(item));

    // Raises the list's own mouse event, so that the form's handlers run as for a real mouse.
    static void Mouse(ListBox list, string method, MouseButtons button, Point at) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(list, new object[] { new MouseEventArgs(button, 1, at.X, at.Y, 0) });

    /// <summary>
    /// Recursive and depth-first: each child comes before its own children, and the root itself is
    /// not included.
    /// </summary>
    static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    // Clicks the ファイル menu item and, in the file dialog it opens, chooses the path, or cancels for null.
    static void ChooseFile(Form form, string item, string path)
    {
        // PerformClick blocks until the modal dialog closes, so the answer has to come from this
        // timer, which the dialog's own loop keeps ticking.
        var timer = new Timer { Interval = 300 };
        timer.Tick += (sender, e) =>
        {
            // The newest open form is taken as the dialog; while it is still the main form, the
            // dialog has not appeared yet and the next tick tries again.
            var dialog = Application.OpenForms[Application.OpenForms.Count - 1];
            if (dialog == form) return;
            // Stopping first means no later tick acts on the main form after the dialog closes.
            timer.Stop();
            if (path == null)
            {
                dialog.CancelButton.PerformClick();
                return;
            }
            // The path goes into the first DropDown-style combo box found in depth-first order.
            All(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            dialog.AcceptButton.PerformClick();
        };
        timer.Start();
        Menu(form, "ファイル", item).PerformClick();
        // Dispose runs only after PerformClick returns, when the dialog has already closed.
        timer.Dispose();
    }

    [Fact]
    public void CopiedLinesAreListedOnceButNotWhatWasThereAtStart()
    {
        // "before" is set before Start, so it counts as the starting text and must not appear in
        // the rows.
        Clipboard.SetText("before");
        using (var form = Start())
        {
            // The blank line between "a" and "b" must not become a row.
            Clipboard.SetText("a\r\n\r\nb");
            Pump();
            // "\n" splits like "\r\n", and the repeated "b" is expected only once.
            Clipboard.SetText("b\nc");
            Pump();
            Assert.Equal(new[] { "a", "b", "c" }, Rows(form));
        }
    }

    [Fact]
    public void FirstCopyJoinsLoadedLinesWhenThereWasNoTextAtStart()
    {
        // GetTempFileName creates an empty file, which WriteAllLines then overwrites.
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { "loaded" });
        // Clearing the clipboard leaves no text at start, the case this test covers.
        Clipboard.Clear();
        using (var form = Start())
        {
            ChooseFile(form, "ファイルを開く", path);
            Clipboard.SetText("alpha");
            Pump();
            Assert.Equal(new[] { "loaded", "alpha" }, Rows(form));
        }
    }

    [Fact]
    public void ClickCopiesTheSelectedRow()
    {
        using (var form = StartWith("x", "y"))
        {
            var list = List(form);
            list.SelectedIndex = 1;
            // The position does not matter here; the expected copy comes from the row already
            // selected.
            Mouse(list, "OnMouseClick", MouseButtons.Left, Point.Empty);
            Assert.Equal("y", Clipboard.GetText());
        }
    }

    [Fact]
    public void RightClickSelectsTheRowThatTheMenuDeletes()
    {
        using (var form = StartWith("a", "b", "c"))
        {
            var list = List(form);
            list.SelectedIndex = 0;
            // This point is expected to hit no row, so the selection must stay at 0.
            Mouse(list, "OnMouseDown", MouseButtons.Right, new Point(5, list.ClientSize.Height - 5));
            Assert.Equal(0, list.SelectedIndex);
            var row = list.GetItemRectangle(1);
            Mouse(list, "OnMouseDown", MouseButtons.Right, new Point(row.X + 5, row.Y + row.Height / 2));
            Assert.Equal(1, list.SelectedIndex);
            list.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "削除").PerformClick();
            Assert.Equal(new[] { "a", "c" }, Rows(form));
        }
    }

    [Fact]
    public void SaveWritesEveryRow()
    {
        // A fresh name means the file exists only if the save writes it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        using (var form = StartWith("one", "two"))
        {
            ChooseFile(form, "名前を付けて保存", path);
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(path));
        }
    }

    [Fact]
    public void OpenReplacesTheListKeepingRepeatedLines()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[] { "x", "y", "x" });
        using (var form = StartWith("old"))
        {
            ChooseFile(form, "ファイルを開く", path);
            Assert.Equal(new[] { "x", "y", "x" }, Rows(form));
        }
    }

    [Fact]
    public void CancelledOpenKeepsTheList()
    {
        using (var form = StartWith("old"))
        {
            ChooseFile(form, "ファイルを開く", null);
            Assert.Equal(new[] { "old" }, Rows(form));
        }
    }

    [Fact]
    public void ClearEmptiesTheList()
    {
        using (var form = StartWith("a", "b"))
        {
            Menu(form, "編集", "すべて削除").PerformClick();
            Assert.Empty(Rows(form));
        }
    }

    [Fact]
    public void AlwaysOnTopTurnsOffAndOn()
    {
        using (var form = Start())
        {
            var item = Menu(form, "編集", "最前面表示");
            item.PerformClick();
            // The test expects the form to start top-most, so the first click turns it off.
            Assert.False(form.TopMost);
            Assert.Equal("最前面表示 (OFF)", item.Text);
            item.PerformClick();
            Assert.True(form.TopMost);
            Assert.Equal("最前面表示 (ON)", item.Text);
        }
    }
}
