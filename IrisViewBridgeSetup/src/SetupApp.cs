/*
 * Either renders screenshots of the setup and notices windows or runs the setup window as a single
 * instance, and provides an offline viewer for bundled third-party notices. In render mode, Main
 * resizes each window, captures it with DrawToBitmap and saves PNGs into the given folder.
 * NoticeCatalog loads and validates index.json from a notices directory, sorts it, and
 * concatenates the files of one component. NoticesForm loads the catalog in its constructor,
 * Filter rebuilds the list from the search text, and each selection change reads that component's
 * notice files into the text box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text;
using System.Threading;

namespace IrisViewBridge {
    /// <summary>
    /// Exception type that carries only a message.
    /// </summary>
    internal sealed class SetupError : Exception {
        public SetupError(string message) : base(message) {
        }
    }

    internal static class SetupProgram {
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Render mode needs exactly two arguments; args[1] is the output folder, which is
            // created if it does not exist.
            if (args.Length == 2 && args[0] == "--render") {
                Directory.CreateDirectory(args[1]);
                using (var form = new SetupForm(true)) {
                    form.Show();
                    // Pumps pending messages so layout and painting finish before the first
                    // capture.
                    Application.DoEvents();
                    // Each size produces one PNG per tab, named by width and tab index, for
                    // example "720-0.png" or "620-2.png".
                    foreach (Size size in new[] { new Size(720, 740), new Size(620, 640) }) {
                        form.ClientSize = size;
                        TabControl tabs = FindTabs(form);
                        for (int i = 0; i < tabs.TabPages.Count; i++) {
                            tabs.SelectedIndex = i;
                            // Lets the newly selected page lay out and paint before it is drawn to
                            // the bitmap.
                            Application.DoEvents();
                            // The bitmap matches the whole window size, including the title bar
                            // and borders, rather than ClientSize.
                            using (var bmp = new Bitmap(form.Width, form.Height)) {
                                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, form.Size));
                                bmp.Save(Path.Combine(args[1], size.Width + "-" + i + ".png"));
                            }
                        }
                    }
                }
                // Notices are read from the NOTICES folder beside the executable, and captures are
                // named like "960-notices.png".
                using (var notices = new NoticesForm(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NOTICES"))) {
                    notices.Show(); Application.DoEvents();
                    foreach (var size in new[] { new Size(960, 680), new Size(760, 520) }) {
                        notices.ClientSize = size; Application.DoEvents();
                        using (var bmp = new Bitmap(notices.Width, notices.Height)) { notices.DrawToBitmap(bmp, new Rectangle(Point.Empty, notices.Size)); bmp.Save(Path.Combine(args[1], size.Width + "-notices.png")); }
                    }
                }
                // Render mode returns before the mutex is created, so it can run while a setup
                // window is open.
                return;
            }
            // The mutex is named in the Global namespace, so it is shared across sessions; first
            // is false when another process already created it.
            using (var mutex = new Mutex(true, @"Global\IrisViewBridgeSetup", out bool first)) {
                if (!first) {
                    MessageBox.Show("IrisView Bridge Setup is already open.");
                    return;
                }
                // The form receives true only when the single argument is exactly "--preview".
                Application.Run(new SetupForm(args.Length == 1 && args[0] == "--preview"));
            }
        }

        /// <summary>
        /// Depth-first search that returns the first TabControl in Controls order, or null if the
        /// tree has none.
        /// </summary>
        private static TabControl FindTabs(Control parent) {
            foreach (Control child in parent.Controls) {
                if (child is TabControl) return (TabControl)child;
                TabControl found = FindTabs(child);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// Lowercase property names are the keys that JavaScriptSerializer maps from each entry in
    /// index.json.
    /// </summary>
    internal sealed class NoticeFile { public string file { get; set; } }
    internal sealed class NoticeComponent {
        public string name { get; set; }
        public string version { get; set; }
        public NoticeFile[] notices { get; set; }
        /// <summary>
        /// This text is the list entry, the heading above the notice, and the string Filter
        /// searches; a null version leaves a trailing space.
        /// </summary>
        public override string ToString() { return name + " " + version; }
    }
    internal static class NoticeCatalog {
        public static NoticeComponent[] Load(string directory) {
            // MaxJsonLength limits the index to 1048576 characters; the serializer rejects longer
            // input.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            NoticeComponent[] items = serializer.Deserialize<NoticeComponent[]>(File.ReadAllText(Path.Combine(directory, "index.json"), Encoding.UTF8));
            // Deserialize returns null when the JSON is the literal null, and an empty array is
            // rejected the same way.
            if (items == null || items.Length == 0) throw new InvalidDataException();
            foreach (NoticeComponent item in items) {
                // Every component needs a non-blank name and at least one notice file; version is
                // optional.
                if (item == null || string.IsNullOrWhiteSpace(item.name) || item.notices == null || item.notices.Length == 0) throw new InvalidDataException();
                // Each file must be a bare file name. Path separators and ':' are invalid
                // file-name characters, and "." and ".." are excluded, so Path.Combine in Read
                // resolves inside the directory.
                foreach (NoticeFile n in item.notices) if (n == null || string.IsNullOrWhiteSpace(n.file) || n.file == "." || n.file == ".." || n.file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException();
            }
            // Sorted by name, case-insensitively in the current culture; Array.Sort is unstable,
            // so entries with equal names may come out in any order.
            Array.Sort(items, (a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.name, b.name));
            return items;
        }
        public static string Read(string directory, NoticeComponent item) {
            var sb = new StringBuilder();
            // Each file is preceded by its name, and a 48-character rule separates files, never
            // before the first. IO and access errors become a per-file message, so one unreadable
            // file does not hide the others; other exceptions propagate.
            foreach (NoticeFile n in item.notices) { if (sb.Length > 0) sb.AppendLine().AppendLine().AppendLine(new string('─', 48)).AppendLine(); sb.AppendLine(n.file).AppendLine(); try { sb.Append(File.ReadAllText(Path.Combine(directory, n.file), Encoding.UTF8)); } catch (IOException) { sb.Append("This notice could not be read. Repair the IrisView Bridge installation to restore it."); } catch (UnauthorizedAccessException) { sb.Append("This notice could not be read. Check installation permissions or repair IrisView Bridge."); } }
            return sb.ToString();
        }
    }

    internal sealed class NoticesForm : Form {
        /// <summary>
        /// IntegralHeight is off so the docked list fills its cell exactly and does not snap to
        /// whole rows.
        /// </summary>
        private readonly ListBox components = new ListBox { Name = "Components", Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
        private readonly TextBox search = new TextBox { Name = "Search", Dock = DockStyle.Fill, AccessibleName = "Search components" };
        private readonly Label selected = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label count = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// MaxLength is raised because the default TextBox limit could cut off long license texts.
        /// </summary>
        private readonly TextBox body = new TextBox { Name = "NoticeText", Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, MaxLength = int.MaxValue, ScrollBars = ScrollBars.Vertical, WordWrap = true, BackColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Full third-party notice text" };
        /// <summary>
        /// Starts empty and stays empty if loading fails, so Filter and the count never see null.
        /// </summary>
        private NoticeComponent[] catalog = new NoticeComponent[0];
        private readonly string directory;
        public NoticesForm(string directory) {
            this.directory = directory;
            Text = "Third-party notices — IrisView Bridge";
            Font = new Font("Segoe UI", 10F);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(960, 680); MinimumSize = new Size(760, 520); ShowInTaskbar = false;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 4 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.Controls.Add(new Label { Text = "Third-party notices", Font = new Font(Font.FontFamily, 16, FontStyle.Bold), AutoSize = true }, 0, 0); root.Controls.Add(new Label { Text = "IrisView Bridge includes these components. Select one to read its full license notices.", Dock = DockStyle.Fill, AutoEllipsis = true }, 0, 1);
            // Size comes first in the initializer, so the splitter distance and the 180/300
            // minimum panel sizes fit inside a 920-pixel width rather than the control's small
            // default size.
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Size = new Size(920, 500), SplitterDistance = 260, Panel1MinSize = 180, Panel2MinSize = 300, SplitterWidth = 8 };
            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 }; left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.Controls.Add(new Label { Text = "Search components", AutoSize = true }, 0, 0); left.Controls.Add(search, 0, 1); left.Controls.Add(components, 0, 2); split.Panel1.Controls.Add(left);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 }; right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); selected.Font = new Font(Font, FontStyle.Bold); right.Controls.Add(selected, 0, 0); right.Controls.Add(body, 0, 1); split.Panel2.Controls.Add(right);
            root.Controls.Add(split, 0, 2);
            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            // DialogResult.Cancel together with CancelButton below lets Escape close the window as
            // well as the button.
            Button close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right, AutoSize = true, Padding = new Padding(10, 4, 10, 4) }; bottom.Controls.Add(count, 0, 0); bottom.Controls.Add(close, 1, 0); root.Controls.Add(bottom, 0, 3);
            Controls.Add(root); CancelButton = close;
            components.SelectedIndexChanged += delegate {
                // A null item means nothing is selected. Newlines are collapsed to "\n" and then
                // expanded, so "a\r\nb\nc" becomes "a\r\nb\r\nc" without doubling any "\r",
                // because a multiline TextBox breaks lines only on CRLF. The caret then moves back
                // to the top.
                var item = components.SelectedItem as NoticeComponent; selected.Text = item == null ? "No matching components" : item.ToString(); body.Text = item == null ? "Try a different component name or version." : NoticeCatalog.Read(directory, item).Replace("\r\n", "\n").Replace("\n", "\r\n"); body.SelectionStart = 0; body.SelectionLength = 0; body.ScrollToCaret();
            };
            // Every edit to the search box rebuilds the list immediately.
            search.TextChanged += delegate { Filter(); };
            // Filter selects the first match, which raises SelectedIndexChanged and loads that
            // component's notices as the window opens.
            try { catalog = NoticeCatalog.Load(directory); Filter(); } catch (Exception ex) {
                // Only I/O, access, argument, deserializer and index errors (JavaScriptSerializer
                // throws ArgumentException or InvalidOperationException on malformed JSON; Load
                // throws InvalidDataException on an empty or invalid index) switch to the
                // unavailable state; anything else is rethrown.
                if (!(ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException || ex is InvalidDataException)) throw; search.Enabled = false; components.Enabled = false; selected.Text = "Notices unavailable"; body.Text = "The bundled third-party notice index could not be read. Repair the IrisView Bridge installation to restore the notices."; count.Text = "Notices unavailable";
            }
        }
        /// <summary>
        /// The previous selection is restored only if the same object is still listed;
        /// NoticeComponent keeps reference equality. Otherwise the first match is selected, and
        /// with no matches placeholder text is shown.
        /// </summary>
        private void Filter() {
            object selectedItem = components.SelectedItem; components.BeginUpdate(); components.Items.Clear();
            // An empty or whitespace search trims to "", which IndexOf finds at 0, so every
            // component matches.
            foreach (var item in catalog) if (item.ToString().IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0) components.Items.Add(item);
            // For example, 2 matches out of 12 shows "2 of 12 components · Available offline".
            components.EndUpdate(); count.Text = components.Items.Count + " of " + catalog.Length + " components · Available offline";
            if (selectedItem != null && components.Items.Contains(selectedItem)) components.SelectedItem = selectedItem; else if (components.Items.Count > 0) components.SelectedIndex = 0; else { selected.Text = "No matching components"; body.Text = "Try a different component name or version."; }
        }
    }
}
