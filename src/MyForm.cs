/*
 * Polls the clipboard once a second and turns each new text copy into list entries, one per
 * non-empty line, skipping lines already listed. Clicking an entry puts it back on the clipboard.
 * The timer tick, the mouse handlers and the menu handlers all share the one list box. Each tick
 * compares the clipboard against the last text it saw, so the same content is added only once.
 * Whatever is on the clipboard when the form opens is recorded but not listed. The list can be
 * saved to or replaced from a text file, trimmed item by item or cleared, and the window's
 * always-on-top state can be toggled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

class MyForm : Form
{
    private ListBox listBox;
    private ContextMenuStrip contextMenu;
    private System.Windows.Forms.Timer clipboardTimer;
    /// <summary>
    /// Holds the text seen on the previous tick; a tick adds lines only when the clipboard differs
    /// from it.
    /// </summary>
    private string lastClipboardText = "";
    /// <summary>
    /// Stays true until the first tick runs, whether or not the clipboard held text then.
    /// </summary>
    private bool isFirstRun = true;
    /// <summary>
    /// Kept as a field so the toggle handler can rewrite its label to match TopMost.
    /// </summary>
    private ToolStripMenuItem topMostMenu;

    public MyForm()
    {
        this.Text = "クリップボード拡張アプリ『コピペさん』";
        this.Size = new System.Drawing.Size(400, 300);
        // The form starts on top, matching the "(ON)" label given to the toggle item below.
        this.TopMost = true;

        // **メニューバーの作成**
        MenuStrip menuStrip = new MenuStrip();

        // **ファイルメニュー**
        ToolStripMenuItem fileMenu = new ToolStripMenuItem("ファイル");
        ToolStripMenuItem saveMenuItem = new ToolStripMenuItem("名前を付けて保存");
        ToolStripMenuItem openMenuItem = new ToolStripMenuItem("ファイルを開く");

        saveMenuItem.Click += OnSaveClick;
        openMenuItem.Click += OnOpenClick;

        fileMenu.DropDownItems.Add(openMenuItem);
        fileMenu.DropDownItems.Add(saveMenuItem);

        // **編集メニュー**
        ToolStripMenuItem editMenu = new ToolStripMenuItem("編集");
        ToolStripMenuItem clearMenuItem = new ToolStripMenuItem("すべて削除");
        clearMenuItem.Click += OnClearListClick;

        // **最前面表示のオン/オフをメニューバーに追加**
        topMostMenu = new ToolStripMenuItem("最前面表示 (ON)");
        topMostMenu.Click += ToggleTopMost;
        
        editMenu.DropDownItems.Add(clearMenuItem);
        editMenu.DropDownItems.Add(topMostMenu);  // メニューに最前面設定を追加

        // **メニューをフォームに追加**
        menuStrip.Items.Add(fileMenu);
        menuStrip.Items.Add(editMenu);
        this.MainMenuStrip = menuStrip;
        this.Controls.Add(menuStrip);

        // **リストボックス**
        listBox = new ListBox();
        listBox.Location = new System.Drawing.Point(20, 40);
        listBox.Size = new System.Drawing.Size(350, 200);
        listBox.MouseClick += listBox_MouseClick;
        // MouseDown selects the item under a right click before the context menu opens, so Delete
        // acts on that item rather than on an earlier selection.
        listBox.MouseDown += listBox_MouseDown;
        this.Controls.Add(listBox);

        // **右クリックメニューを作成**
        contextMenu = new ContextMenuStrip();
        ToolStripMenuItem deleteMenu = new ToolStripMenuItem("削除");
        deleteMenu.Click += OnDeleteClick;
        contextMenu.Items.Add(deleteMenu);
        listBox.ContextMenuStrip = contextMenu;

        // **`WM_CLIPBOARDUPDATE` の代わりにポーリング方式**
        clipboardTimer = new System.Windows.Forms.Timer();
        // The timer runs on the UI thread, so each tick can touch the clipboard and the list
        // directly; a new copy shows up within about one second. A tick that finds the clipboard
        // held open by another program is skipped, and the next one tries again.
        clipboardTimer.Interval = 1000; // 1秒ごとにクリップボードをチェック
        clipboardTimer.Tick += (s, e) => { try { CheckClipboard(s, e); } catch (System.Runtime.InteropServices.ExternalException) { } };
        clipboardTimer.Start();
    }

    // **最前面設定のオン/オフ**
    private void ToggleTopMost(object sender, EventArgs e)
    {
        this.TopMost = !this.TopMost;
        topMostMenu.Text = this.TopMost ? "最前面表示 (ON)" : "最前面表示 (OFF)";
    }

    // **クリップボードの監視方法を変更（`WM_CLIPBOARDUPDATE` を使わない）**
    private void CheckClipboard(object sender, EventArgs e)
    {
        if (Clipboard.ContainsText())
        {
            string currentText = Clipboard.GetText();

            // **最初の起動時はクリップボードの内容をスキップし、リストをクリアする**
            if (isFirstRun)
            {
                listBox.Items.Clear();  // **最初の起動時にリストを空にする**
                lastClipboardText = currentText; // **現在のクリップボードを記憶（リストには追加しない）**
                isFirstRun = false;
                return;  // **ここで処理を終了（リストには追加しない）**
            }

            // **クリップボードの内容が変わったら、新しい行を追加**
            if (currentText != lastClipboardText)
            {
                // Splitting on both characters and dropping empties turns "a\r\n\r\nb" into "a"
                // and "b". Contains compares strings exactly, so if the list already holds "b",
                // copying "a\r\nb" adds only "a".
                string[] newLines = currentText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var line in newLines)
                {
                    if (!listBox.Items.Contains(line))
                    {
                        listBox.Items.Add(line);
                    }
                }

                // This is updated even when every line was already listed, so the same text is not
                // split again on the next tick.
                lastClipboardText = currentText;
            }
        }
        else
        {
            isFirstRun = false; // With no text at start the first tick has nothing to record, but it still ends the first run.
        }
    }

    // **右クリックした項目だけを選択**
    private void listBox_MouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            int index = listBox.IndexFromPoint(e.Location);
            if (index != ListBox.NoMatches)
            {
                listBox.SelectedIndex = index;
            }
        }
    }

    // **選択したアイテムをクリップボードにコピー**
    private void listBox_MouseClick(object sender, MouseEventArgs e)
    {
        if (listBox.SelectedItem != null)
        {
            // Changing the clipboard here makes the next tick see new text, but that text is
            // already in the list, so nothing is added.
            Clipboard.SetText(listBox.SelectedItem.ToString());
        }
    }

    // **選択した項目を削除**
    private void OnDeleteClick(object sender, EventArgs e)
    {
        if (listBox.SelectedItem != null)
        {
            listBox.Items.Remove(listBox.SelectedItem);
        }
    }

    // **名前を付けて保存**
    private void OnSaveClick(object sender, EventArgs e)
    {
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        saveFileDialog.Filter = "テキストファイル (*.txt)|*.txt";
        
        if (saveFileDialog.ShowDialog() == DialogResult.OK)
        {
            using (StreamWriter writer = new StreamWriter(saveFileDialog.FileName))
            {
                // Each item is written on its own line, so OnOpenClick reads the same entries
                // back.
                foreach (var item in listBox.Items)
                {
                    writer.WriteLine(item.ToString());
                }
            }
        }
    }

    // **ファイルを開く**
    private void OnOpenClick(object sender, EventArgs e)
    {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = "テキストファイル (*.txt)|*.txt";

        if (openFileDialog.ShowDialog() == DialogResult.OK)
        {
            // Loaded lines replace the list and are added without the duplicate check, so a file's
            // repeated lines stay. lastClipboardText is left unchanged, so the current clipboard
            // is not re-added.
            listBox.Items.Clear();
            using (StreamReader reader = new StreamReader(openFileDialog.FileName))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    listBox.Items.Add(line);
                }
            }
        }
    }

    // **リストを削除**
    private void OnClearListClick(object sender, EventArgs e)
    {
        listBox.Items.Clear();
    }

    /// <summary>
    /// Clipboard calls and the file dialogs need the UI thread to run in a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MyForm());
    }
}
