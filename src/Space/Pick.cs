/*
 * Shows candidate files in a checkable list and hands back the ticked ones as Chosen when the user
 * confirms with the recycle button. The constructor builds and wires the controls. Rows are added
 * in OnLoad, and the columns and bottom bar are laid out again on show and on every resize. In
 * duplicate mode rows are grouped by PickFile.Group, OnItemCheck refuses to tick the last unticked
 * copy of a set, and AutoTick leaves the first row of each set unticked. The updating flag is
 * shared by all bulk changes so the per-row handlers skip them, and one status refresh follows
 * each.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Space
{
    // One file the tool offers to delete.
    internal sealed class PickFile
    {
        public string Path;
        public string Name;
        public string Folder;
        /// <summary>
        /// Byte count. UpdateStatus sums it over the ticked rows, and Fill multiplies it by the
        /// copies in a set minus one for a group header.
        /// </summary>
        public long Size;
        /// <summary>
        /// DateTime.MinValue, the default, counts as unknown, and Fill then shows an empty cell.
        /// </summary>
        public DateTime Modified;
        /// <summary>
        /// Fill and OnItemCheck compare only this number, so all copies of a set must share it.
        /// </summary>
        public int Group;     // duplicates: one number per set
        public int TreeIndex = -1;
    }

    // The confirm step behind every action: a list with checkboxes, optional row grouping
    // and a button to show a file in Explorer.
    internal sealed class PickDialog : Form
    {
        readonly Theme theme;
        readonly ListView list;
        readonly Label intro, status;
        readonly Panel bottom;
        readonly FlatButton recycle, open, auto, none, close;
        /// <summary>
        /// The caller's list itself, and each row's Tag points at one of its entries, so Chosen
        /// holds those same objects.
        /// </summary>
        readonly List<PickFile> files;
        /// <summary>
        /// Fixed at construction; it switches on grouping, the keep-one refusal and the AutoTick
        /// rule together.
        /// </summary>
        readonly bool keepOne;
        /// <summary>
        /// Held true during bulk check changes so OnItemCheck and the ItemChecked handler ignore
        /// them; every bulk path calls UpdateStatus once afterwards.
        /// </summary>
        bool updating;
        /// <summary>
        /// Group to select once rows exist, held from the constructor until OnLoad.
        /// </summary>
        int pendingFocus;

        // keepOneCopy groups the rows per set of identical files and keeps one copy of each
        // ticked. Otherwise every row is independent.
        public PickDialog(Theme t, string title, string introText, List<PickFile> items,
            bool keepOneCopy, int focusGroup)
        {
            theme = t;
            files = items;
            keepOne = keepOneCopy;
            Text = title;
            AutoScaleMode = AutoScaleMode.None;   // this UI is laid out in explicit pixels
            Font = t.Body;                         // children (and message boxes) inherit from here
            BackColor = Palette.Card;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            KeyPreview = true;
            Size = new Size(t.S(980), t.S(640)); MinimumSize = new Size(t.S(640), t.S(400));

            // Starts empty, so a caller reading it after Cancel or Escape gets an empty list
            // rather than null.
            Chosen = new List<PickFile>();

            intro = new Label
            {
                Text = introText, Dock = DockStyle.Top, Font = t.Body,
                ForeColor = Palette.Muted, BackColor = Palette.Card,
                Padding = new Padding(t.S(16), t.S(14), t.S(16), t.S(10))
            };
            // The label height is the wrapped text height at about the list width; the extra 28
            // covers the 14 and 10 of vertical padding with a little room, so the top dock neither
            // clips nor leaves a gap.
            intro.Height = Ui.WrappedHeight(introText, t.Body, t.S(940)) + t.S(28);

            // Headers can't be clicked and no sorting is set, so rows stay in the order of files,
            // which AutoTick relies on to keep the first copy of each set.
            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true,
                FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None,
                Font = t.Body, ShowGroups = keepOne, HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            // Starting widths only; FitColumns replaces them once the list has a real size.
            list.Columns.Add("Name", t.S(300));
            list.Columns.Add("Folder", t.S(360));
            list.Columns.Add("Size", t.S(100), HorizontalAlignment.Right);
            list.Columns.Add("Modified", t.S(120));

            bottom = new Panel { Dock = DockStyle.Bottom, Height = t.S(64), BackColor = Palette.Page };
            status = new Label
            {
                AutoSize = false, Font = t.Body, ForeColor = Palette.Text,
                BackColor = Palette.Page, TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            recycle = new FlatButton(t, "Move to Recycle Bin", ButtonKind.Primary, "\uE74D");
            open = new FlatButton(t, "Show in Explorer", ButtonKind.Secondary, "\uED25");
            auto = new FlatButton(t, keepOne ? "Tick all but the oldest" : "Tick all", ButtonKind.Secondary, "\uE73E");
            none = new FlatButton(t, "Clear", ButtonKind.Secondary, null);
            close = new FlatButton(t, "Close", ButtonKind.Secondary, null);
            // All five buttons share the bar's background; none gets a location here because
            // LayoutBottom places them.
            foreach (FlatButton b in new[] { recycle, open, auto, none, close })
            { b.BackColor = Palette.Page; bottom.Controls.Add(b); }
            bottom.Controls.Add(status);
            // The right-hand buttons are placed from the bar's width, so layout is redone on every
            // resize of the bar.
            bottom.Resize += delegate { LayoutBottom(); };
            // The fill control is added first: WinForms docks in reverse order of addition, so
            // intro and bottom claim their edges and the list takes the rest.
            Controls.Add(list);
            Controls.Add(intro);
            Controls.Add(bottom);

            recycle.Click += delegate
            {
                // Chosen is rebuilt from the ticked rows at click time, so it matches exactly what
                // is ticked when the dialog closes with OK.
                Chosen = new List<PickFile>();
                foreach (ListViewItem it in list.CheckedItems) Chosen.Add((PickFile)it.Tag);
                // With nothing ticked the dialog stays open and only the status text changes.
                if (Chosen.Count == 0) { status.Text = "Tick the files you want to remove first."; return; }
                DialogResult = DialogResult.OK; Close();
            };
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            open.Click += delegate { RevealSelected(); };
            auto.Click += delegate { AutoTick(); };
            // Unticking every row goes through updating so the many ItemChecked events don't each
            // recount; one UpdateStatus follows.
            none.Click += delegate
            {
                updating = true;
                foreach (ListViewItem it in list.Items) it.Checked = false;
                updating = false;
                UpdateStatus(null);
            };
            // ItemCheck runs before the change and can refuse it; ItemChecked runs after and only
            // refreshes the status.
            list.ItemCheck += OnItemCheck;
            list.ItemChecked += delegate { if (!updating) UpdateStatus(null); };
            list.DoubleClick += delegate { RevealSelected(); };
            list.Resize += delegate { FitColumns(); };
            pendingFocus = focusGroup;
        }

        // The rows are filled here, not in the constructor, so the list already has its
        // size when the items arrive.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Fill(pendingFocus);
            // Computed after filling, so the recycle button starts disabled when nothing is
            // ticked.
            UpdateStatus(null);
        }

        public List<PickFile> Chosen { get; private set; }

        // Shows the dialog without stealing focus from the owner window.
        public bool Quiet { set; get; }
        /// <summary>
        /// WinForms reads this when the window is first shown, so Quiet must be set before showing
        /// to have effect.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return Quiet; } }

        // Ticks the suggested set.
        public void TickSuggested() { AutoTick(); }

        void RevealSelected()
        {
            // The focused row wins over the selection; with neither, the status text asks for a
            // selection instead.
            ListViewItem one = list.FocusedItem ?? (list.SelectedItems.Count > 0 ? list.SelectedItems[0] : null);
            if (one != null) Win32.Reveal(((PickFile)one.Tag).Path, false);
            else status.Text = "Select a file first.";
        }

        void Fill(int focusGroup)
        {
            // updating stays set through the fill so nothing the list raises while items arrive
            // triggers the refusal or a recount.
            updating = true;
            list.BeginUpdate();
            Dictionary<int, ListViewGroup> groups = new Dictionary<int, ListViewGroup>();
            if (keepOne)
            {
                // GroupBy keeps the order in which each Group number first appears, so headers
                // follow the file order.
                foreach (IGrouping<int, PickFile> g in files.GroupBy(f => f.Group))
                {
                    List<PickFile> set = g.ToList();
                    // The header uses the first file's name and size for the whole set; freeable
                    // bytes are size times copies minus one, e.g. 3 copies of 10 MB give 20 MB,
                    // because one copy stays.
                    string head = set[0].Name + "  —  " + set.Count + " copies of "
                        + Fmt.Bytes(set[0].Size) + ", " + Fmt.Bytes(set[0].Size * (set.Count - 1)) + " can be freed";
                    // Prefixing the number with g gives each set its own group key.
                    ListViewGroup gr = new ListViewGroup("g" + g.Key, head);
                    list.Groups.Add(gr);
                    groups[g.Key] = gr;
                }
            }
            // One AddRange, not a loop of Add: on a large duplicates list this runs for
            // every file and is otherwise the slowest single step.
            ListViewItem focus = null;
            List<ListViewItem> rows = new List<ListViewItem>(files.Count);
            foreach (PickFile f in files)
            {
                ListViewItem it = new ListViewItem(f.Name);
                it.SubItems.Add(f.Folder ?? "");
                it.SubItems.Add(Fmt.Bytes(f.Size));
                // InvariantCulture keeps month abbreviations the same on every system locale.
                it.SubItems.Add(f.Modified > DateTime.MinValue ? f.Modified.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "");
                it.Tag = f;
                // Every Group has a header here, because the groups were built from this same
                // list.
                if (keepOne) it.Group = groups[f.Group];
                rows.Add(it);
                // Only the first row of the focus group is picked; a focusGroup of zero or below
                // selects nothing.
                if (focus == null && f.Group == focusGroup && focusGroup > 0) focus = it;
            }
            list.Items.AddRange(rows.ToArray());
            list.EndUpdate();
            updating = false;
            // Selection and scrolling come after EndUpdate so EnsureVisible acts on the finished
            // list.
            if (focus != null) { focus.Selected = true; focus.Focused = true; focus.EnsureVisible(); }
        }

        /// <summary>
        /// Size and Modified keep fixed widths and the rest, less 4, is split 42 to 58 between Name
        /// and Folder, never below 200 in total. E.g. with size 100, mod 124 and a client width of
        /// 984, name is 756: Name gets 317 and Folder 439.
        /// </summary>
        void FitColumns()
        {
            int w = list.ClientSize.Width;
            // The width is zero before the list has been laid out; returning avoids setting the
            // minimum widths for nothing.
            if (w <= 0) return;
            int size = theme.S(100), mod = theme.S(124);
            int name = Math.Max(theme.S(200), w - size - mod - theme.S(4));
            list.Columns[0].Width = (int)(name * 0.42);
            // Folder takes the remainder rather than its own 58 percent, so rounding never leaves
            // the two short of name.
            list.Columns[1].Width = name - (int)(name * 0.42);
            list.Columns[2].Width = size; list.Columns[3].Width = mod;
        }

        /// <summary>
        /// Close, recycle and open are placed from the right edge leftwards, and auto and Clear
        /// from the left edge rightwards, each centred vertically; the status label fills the gap
        /// between them but is never narrower than 10 pixels.
        /// </summary>
        void LayoutBottom()
        {
            int h = bottom.Height, pad = theme.S(16), gap = theme.S(8);
            int right = bottom.Width - pad;
            foreach (FlatButton b in new[] { close, recycle, open })
            { right -= b.Width; b.Location = new Point(right, (h - b.Height) / 2); right -= gap; }
            int left = pad;
            foreach (FlatButton b in new[] { auto, none })
            { b.Location = new Point(left, (h - b.Height) / 2); left += b.Width + gap; }
            status.SetBounds(left + theme.S(8), 0, Math.Max(10, right - left - theme.S(16)), h);
        }

        // Duplicates: the last unticked copy of a set can't be ticked, so one copy always
        // stays.
        void OnItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Only a new tick in duplicate mode is tested; unticking, bulk changes and plain lists
            // pass straight through.
            if (updating || !keepOne || e.NewValue != CheckState.Checked) return;
            PickFile f = (PickFile)list.Items[e.Index].Tag;
            // Counts the rows of the same set and how many of the others are already ticked,
            // leaving out the row being changed.
            int total = 0, ticked = 0;
            foreach (ListViewItem it in list.Items)
            {
                PickFile o = (PickFile)it.Tag;
                if (o.Group != f.Group) continue;
                total++;
                if (it.Index != e.Index && it.Checked) ticked++;
            }
            // If every other copy is ticked, this tick would leave none: e.g. a set of 3 with 2
            // others ticked gives 2 >= 2 and is refused.
            if (ticked >= total - 1)
            {
                e.NewValue = CheckState.Unchecked;
                ListViewItem item = list.Items[e.Index];
                // Posting makes this run after the event has finished, so the warning comes after
                // any status refresh the event itself causes.
                BeginInvoke((MethodInvoker)delegate
                {
                    // Cleared again in case the list applied the tick despite the veto.
                    updating = true;
                    item.Checked = false;
                    updating = false;
                    UpdateStatus("Keep at least one copy: the last copy of a file can't be ticked.");
                });
            }
        }

        /// <summary>
        /// In duplicate mode the first row of each Group in list order stays unticked and all
        /// others are ticked; otherwise every row is ticked. updating bypasses the refusal in
        /// OnItemCheck, and each set still keeps its first row.
        /// </summary>
        void AutoTick()
        {
            updating = true;
            if (keepOne)
            {
                HashSet<int> kept = new HashSet<int>();
                foreach (ListViewItem it in list.Items)
                {
                    PickFile f = (PickFile)it.Tag;
                    // HashSet.Add returns false for a Group already seen, so every later copy gets
                    // ticked.
                    it.Checked = !kept.Add(f.Group);   // the first copy of each set is kept
                }
            }
            else foreach (ListViewItem it in list.Items) it.Checked = true;
            updating = false;
            UpdateStatus(null);
        }

        /// <summary>
        /// Recounts the ticked rows and their bytes from scratch each time. A message replaces the
        /// count and is shown in the warning colour; null restores the normal count. The recycle
        /// button is enabled only while something is ticked.
        /// </summary>
        void UpdateStatus(string message)
        {
            int n = 0; long bytes = 0;
            foreach (ListViewItem it in list.CheckedItems)
            { n++; bytes += ((PickFile)it.Tag).Size; }
            status.ForeColor = message != null ? Palette.Ink(Tone.Warn) : Palette.Text;
            status.Text = message
                ?? (n == 0 ? "Nothing ticked yet."
                    : "Ticked: " + Fmt.Plural(n, "file", "files") + " · " + Fmt.Bytes(bytes));
            recycle.Enabled = n > 0;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Repeated on show because sizes set during construction and load may not match the
            // final window.
            FitColumns(); LayoutBottom();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape cancels like the Close button, leaving Chosen empty.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
