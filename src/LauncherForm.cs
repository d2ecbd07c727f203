/*
 * Runs a borderless Windows Forms launcher that shows either a setup page or an options page
 * inside one scrolling single-column table, picking the page by whether Install.Current returns a
 * path. Each page is rebuilt by ResetPage and filled through Add, which appends auto-sized rows to
 * the current section card or, when section is null, to the page itself. The setup page runs
 * Install.Run on a worker task and sends its progress back to the UI thread, then switches to the
 * options page on success. The options page reads a Settings object, edits it through controls and
 * dialogs, and writes it back before saving or launching the game. The busy flag stops the window
 * from closing while an install runs.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

sealed class LauncherForm : Form
{
    /// <summary>
    /// Shared palette for the custom-drawn controls; it is static so the nested control classes can
    /// use it directly.
    /// </summary>
    static readonly System.Drawing.Color Night = System.Drawing.Color.FromArgb(17, 24, 34);
    static readonly System.Drawing.Color PanelColor = System.Drawing.Color.FromArgb(29, 40, 54);
    static readonly System.Drawing.Color Ink = System.Drawing.Color.FromArgb(239, 243, 247);
    static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(187, 202, 215);
    static readonly System.Drawing.Color Gold = System.Drawing.Color.FromArgb(255, 193, 68);

    /// <summary>
    /// Custom-painted header that also serves as the title bar of the borderless form: it hosts the
    /// minimize and close buttons and drags the window.
    /// </summary>
    sealed class Masthead : Panel
    {
        readonly string subtitle;
        readonly System.Drawing.Icon badge;
        /// <summary>
        /// Mouse position inside the panel when the left button went down; each move is measured
        /// against it.
        /// </summary>
        System.Drawing.Point drag;
        readonly System.Drawing.Bitmap panorama;
        public Masthead(string subtitle, System.Drawing.Icon badge)
        {
            this.subtitle = subtitle; this.badge = badge; DoubleBuffered = true; Dock = DockStyle.Top; Height = 176; Margin = new Padding(0, 0, 0, 14);
            AccessibleName = "Racer Revenge " + subtitle;
            // The image is copied into a new Bitmap because Image.FromStream needs its stream kept
            // open, so the copy lets both using blocks close the stream and the source image; if
            // the resource is missing, panorama stays null and OnPaint draws the badge icon
            // instead.
            using (var stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("banner.jpg"))
                if (stream != null) using (var image = System.Drawing.Image.FromStream(stream)) panorama = new System.Drawing.Bitmap(image);
            var chrome = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Night, Margin = Padding.Empty };
            foreach (var name in new[] { "Minimize", "Close" })
            {
                var button = new Button { AccessibleName = name, Text = name == "Close" ? "×" : "–", Width = 36, Height = 26, BackColor = Night, ForeColor = Ink, FlatStyle = FlatStyle.Flat, Margin = Padding.Empty };
                button.FlatAppearance.BorderSize = 0;
                // Each foreach iteration has its own name variable, so each button's lambda tests
                // its own label.
                button.Click += (s, e) => { var form = FindForm(); if (name == "Close") form.Close(); else form.WindowState = FormWindowState.Minimized; };
                chrome.Controls.Add(button);
            }
            Controls.Add(chrome);
            // Runs on every layout pass, so the button strip stays pinned to the top-right corner
            // as the panel resizes.
            Layout += (s, e) => chrome.Location = new System.Drawing.Point(Width - chrome.Width, 0);
            // Capture keeps mouse messages coming to this panel even when a fast drag carries the
            // cursor outside it.
            MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { drag = e.Location; Capture = true; } };
            // The panel moves with the form, so e.X - drag.X is how far the cursor has left the
            // grab point; if it was grabbed at (100,10) and is now at (105,12), the form moves by
            // (5,2) and the grab point returns under the cursor.
            MouseMove += (s, e) => { if (Capture && e.Button == MouseButtons.Left) { var form = FindForm(); form.Left += e.X - drag.X; form.Top += e.Y - drag.Y; } };
            MouseUp += (s, e) => Capture = false;
        }
        protected override void Dispose(bool disposing)
        {
            // Only the copied bitmap belongs to this panel; the badge icon is the form's and is
            // not disposed here.
            if (disposing && panorama != null) panorama.Dispose();
            base.Dispose(disposing);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            // Scaling by DPI/96 lets every constant below be in 96-DPI units; at 144 DPI the scale
            // is 1.5, so a 780-pixel-wide client becomes 520 units.
            float scale = g.DpiX / 96f;
            g.ScaleTransform(scale, scale);
            float dip_width = ClientSize.Width / scale, dip_height = ClientSize.Height / scale;
            g.Clear(Night);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (panorama != null)
            {
                // The art is scaled to the full header height while keeping its aspect ratio, then
                // right-aligned; a 1200×400 image at height 176 becomes 528 units wide.
                float dip_art_w = dip_height * panorama.Width / panorama.Height;
                g.DrawImage(panorama, dip_width - dip_art_w, 0, dip_art_w, dip_height);
                // The gradient runs from opaque Night at the art's left edge to fully transparent
                // 60% of the way across it, blending the image into the background; brush and fill
                // both start one unit left of the edge.
                using (var fade = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.PointF(dip_width - dip_art_w - 1, 0), new System.Drawing.PointF(dip_width - dip_art_w + dip_art_w * 0.6f, 0), Night, System.Drawing.Color.FromArgb(0, Night)))
                    g.FillRectangle(fade, dip_width - dip_art_w - 1, 0, dip_art_w * 0.6f + 1, dip_height);
            }
            else if (badge != null) g.DrawIcon(badge, new System.Drawing.Rectangle((int)dip_width - 155, 22, 128, 128));
            // Pixel-unit fonts scale under the transform in the same units as the coordinates, so
            // the text grows with DPI like everything else.
            using (var small = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
            using (var huge = new System.Drawing.Font("Impact", 42, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
            using (var medium = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
            using (var star = new System.Drawing.SolidBrush(Gold))
            {
                // The three text lines are placed around the vertical middle: 54 units above, 37
                // above, and 20 below.
                g.DrawString("S T A R   W A R S", small, star, 18, dip_height / 2 - 54);
                g.DrawString("RACER REVENGE", huge, System.Drawing.Brushes.White, 15, dip_height / 2 - 37);
                g.DrawString(subtitle, medium, System.Drawing.Brushes.White, 18, dip_height / 2 + 20);
                // A gold bar along the bottom 40% of the width, then three slanted quads 9 units
                // apart that start 5 units past the bar's end.
                g.FillRectangle(star, 0, dip_height - 3, dip_width * 0.4f, 3);
                for (int i = 0; i < 3; i++)
                {
                    float x = dip_width * 0.4f + 5 + i * 9;
                    g.FillPolygon(star, new[] { new System.Drawing.PointF(x, dip_height - 3), new System.Drawing.PointF(x + 6, dip_height - 3), new System.Drawing.PointF(x + 3, dip_height), new System.Drawing.PointF(x - 3, dip_height) });
                }
            }
        }
    }

    /// <summary>
    /// A CheckBox repainted as a toggle track with a knob; clicking and checked state come
    /// unchanged from CheckBox.
    /// </summary>
    sealed class Switch : CheckBox
    {
        public Switch()
        {
            AutoSize = false; Height = 30; Dock = DockStyle.Top; FlatStyle = FlatStyle.Flat; DoubleBuffered = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            float scale = g.DpiX / 96f;
            g.Clear(BackColor);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The track is 14*scale tall and vertically centred: two end circles at 0 and 17*scale
            // joined by a rectangle from 7*scale, giving a total width of 31*scale.
            float track_size = 14 * scale, top = (Height - track_size) / 2;
            using (var track = new System.Drawing.SolidBrush(Checked ? Gold : System.Drawing.Color.FromArgb(89, 109, 128)))
            {
                g.FillEllipse(track, 0, top, track_size, track_size);
                g.FillRectangle(track, track_size / 2, top, 17 * scale, track_size);
                g.FillEllipse(track, 17 * scale, top, track_size, track_size);
            }
            // The 10-unit knob sits 2 units in from the left when unchecked and at 19 when
            // checked, so it ends 2 units short of the track's right end at 31; the label starts
            // at 40 units.
            g.FillEllipse(Checked ? System.Drawing.Brushes.Black : System.Drawing.Brushes.White, (Checked ? 19 : 2) * scale, top + 2 * scale, 10 * scale, 10 * scale);
            TextRenderer.DrawText(g, Text, Font, new System.Drawing.Rectangle((int)(40 * scale), 0, Width - (int)(40 * scale), Height), ForeColor, TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, ClientRectangle, Ink, BackColor);
        }
    }

    sealed class RaceProgress : ProgressBar
    {
        /// <summary>
        /// UserPaint makes OnPaint run in place of the native progress bar drawing.
        /// </summary>
        public RaceProgress() { SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(PanelColor);
            // Width is multiplied before the integer division, so a 400-pixel bar at 37 of 100
            // fills 148 pixels instead of truncating to 0; the fill is measured from zero.
            using (var fill = new System.Drawing.SolidBrush(Gold)) g.FillRectangle(fill, 0, 0, Width * Value / Maximum, Height);
            using (var stripe = new System.Drawing.Pen(Night, 2))
                for (int x = 10; x < Width; x += 12) g.DrawLine(stripe, x, 0, x - 4, Height);
        }
    }

    static void SelectFile(TextBox box, string title, string filter)
    {
        // The box is written only on OK, so cancelling leaves the typed path unchanged.
        using (var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, RestoreDirectory = true })
            if (dialog.ShowDialog() == DialogResult.OK) box.Text = dialog.FileName;
    }

    static void SelectFolder(TextBox box, string title, bool parent)
    {
        // With parent set, the chosen folder is treated as the place to create the install folder,
        // and the fixed subfolder name is appended to it.
        using (var dialog = new FolderBrowserDialog { Description = title, ShowNewFolderButton = parent })
            if (dialog.ShowDialog() == DialogResult.OK) box.Text = parent ? System.IO.Path.Combine(dialog.SelectedPath, "Racer Revenge PC") : dialog.SelectedPath;
    }

    readonly TableLayoutPanel page;
    /// <summary>
    /// The card that Add currently fills; null sends rows to page.
    /// </summary>
    TableLayoutPanel section;
    /// <summary>
    /// Install directory; null means nothing is installed, which selects the setup page.
    /// </summary>
    string installed;
    bool busy;
    /// <summary>
    /// When true, the options page clicks Play by itself once shown and passes extra arguments to
    /// the game.
    /// </summary>
    readonly bool testPlayCapture;

    public LauncherForm() : this(false) { }
    public LauncherForm(bool testPlayCapture)
    {
        page = new TableLayoutPanel();
        this.testPlayCapture = testPlayCapture;
        Text = "Racer Revenge";
        Font = new System.Drawing.Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        ClientSize = new System.Drawing.Size(780, 664);
        MinimumSize = new System.Drawing.Size(710, 520);
        BackColor = Night;
        ForeColor = Ink;
        // The executable's own icon, which Title later passes to Masthead as fallback art.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        page.Dock = DockStyle.Fill;
        page.Padding = new Padding(12);
        page.ColumnCount = 1;
        page.AutoScroll = true;
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(page);

        installed = Install.Current();
        if (installed == null) SetupPage();
        else OptionsPage();
        // Cancels any close, including the header's close button, while an install is running.
        FormClosing += (s, e) => { if (busy) e.Cancel = true; };
    }

    void ResetPage()
    {
        section = null;
        // Index 0 is removed each time because removal shifts the remaining controls down; each
        // one is also disposed.
        while (page.Controls.Count > 0) { var control = page.Controls[0]; page.Controls.Remove(control); control.Dispose(); }
        page.RowStyles.Clear();
        page.RowCount = 0;
        // Cleared because the old AcceptButton belonged to a control that was just disposed.
        AcceptButton = null;
    }

    void Add(Control c)
    {
        TableLayoutPanel target = section ?? page;
        // The post-increment gives the old count as the row index; a fresh card already holds its
        // heading with RowCount 1, so its first Add lands in row 1.
        int row = target.RowCount++;
        target.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        target.Controls.Add(c, 0, row);
    }

    Label Caption(string text)
    {
        return new Label { Text = text, ForeColor = Muted, AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(2, 6, 2, 3) };
    }

    void Title(string text) { Add(new Masthead(text, Icon)); }

    /// <summary>
    /// Returns a panel card whose gold heading fills row 0 with RowCount set to 1, so later Add
    /// calls go below it.
    /// </summary>
    TableLayoutPanel Card(string name)
    {
        var card = new TableLayoutPanel { BackColor = PanelColor, ForeColor = Ink, Dock = DockStyle.Fill,
            AutoSize = true, ColumnCount = 1, Padding = new Padding(16), Margin = new Padding(0) };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var heading = Caption(name);
        heading.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        heading.ForeColor = Gold;
        heading.Margin = new Padding(2, 0, 2, 10);
        card.Controls.Add(heading, 0, 0);
        card.RowCount = 1;
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        return card;
    }

    Button ActionButton(string text, EventHandler action)
    {
        // Styling is chosen by the button text: only "Install" and "Play" get the gold primary
        // look.
        bool primary = text == "Install" || text == "Play";
        var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 4, 12, 4), FlatStyle = FlatStyle.Flat,
            ForeColor = primary ? Night : Ink, BackColor = primary ? Gold : PanelColor,
            UseVisualStyleBackColor = false };
        button.FlatAppearance.BorderColor = primary ? Gold : System.Drawing.Color.FromArgb(91, 113, 132);
        button.FlatAppearance.MouseOverBackColor = primary ? System.Drawing.Color.FromArgb(255, 215, 128) : System.Drawing.Color.FromArgb(55, 76, 94);
        button.Click += action;
        return button;
    }

    /// <summary>
    /// Adds a caption and a row holding the text box in column 0, with buttons appended in new
    /// auto-size columns: a filter with folders gives Image… plus Folder…, a filter alone gives
    /// Browse…, and folders alone gives only Folder….
    /// </summary>
    TextBox PathRow(string label, string filter, bool folders, bool parent)
    {
        Add(Caption(label));
        var row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, RowCount = 1, ColumnCount = 1 };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var box = new TextBox { BackColor = PanelColor, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle,
            Dock = DockStyle.Fill, Anchor = AnchorStyles.Left | AnchorStyles.Right, AccessibleName = label };
        row.Controls.Add(box, 0, 0);
        // ColumnCount is raised first so ColumnCount - 1 is the index of the new column.
        Action<Button> put = b => { row.ColumnCount++; row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); row.Controls.Add(b, row.ColumnCount - 1, 0); };
        if (filter != null) put(ActionButton(folders ? "Image…" : "Browse…", (s, e) => SelectFile(box, label, filter)));
        if (folders) put(ActionButton("Folder…", (s, e) => SelectFolder(box, label, parent)));
        Add(row);
        return box;
    }

    void SetupPage()
    {
        ResetPage();
        Title("Installation");
        var disc = PathRow("Racer Revenge · PS2 disc image or extracted folder",
            "PS2 images and archives (*.iso;*.cue;*.bin;*.chd;*.7z;*.zip)|*.iso;*.cue;*.bin;*.chd;*.7z;*.zip|All files (*.*)|*.*", true, false);
        var full = new Switch { Text = "Include Arcade + Nintendo 64 content (both ROMs required)", Checked = false };
        Add(full);
        var arcade = PathRow("Racer Arcade · chip-set ZIP", "Racer Arcade (*.zip)|*.zip", false, false);
        var n64 = PathRow("Episode I Racer · USA Nintendo 64 ROM", "Nintendo 64 ROM (*.z64;*.v64;*.n64)|*.z64;*.v64;*.n64", false, false);
        // Each box's Parent is its row panel, so disabling it disables the box and its buttons
        // together while the caption stays enabled; the immediate call matches the initial
        // unchecked state.
        Action updateMode = () => { arcade.Parent.Enabled = full.Checked; n64.Parent.Enabled = full.Checked; };
        full.CheckedChanged += (s, e) => updateMode();
        updateMode();
        var dest = PathRow("Install into a new folder", null, true, true);
        dest.Text = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Racer Revenge PC");
        Add(Caption("Pugwis is ready to race in both modes. An editable copy is included in Templates."));
        var progress = new RaceProgress { Dock = DockStyle.Top, Height = 12 };
        var status = Caption("");
        Add(progress);
        Add(status);
        var install = ActionButton("Install", async (s, e) =>
        {
            // When the switch is off, both ROM paths are passed as empty strings, so any leftover
            // text in their boxes is ignored.
            string disc_path = disc.Text.Trim(), arcade_path = full.Checked ? arcade.Text.Trim() : "", n64_path = full.Checked ? n64.Text.Trim() : "", destination = dest.Text.Trim();
            if (full.Checked && (arcade_path.Length == 0 || n64_path.Length == 0))
            {
                status.Text = "Select both ROMs for the full installation.";
                return;
            }
            full.Enabled = false;
            busy = true;
            // Only page-level tables and buttons are disabled, which covers the path rows and
            // Install; the switch is a CheckBox, so it is disabled separately above.
            foreach (Control control in page.Controls)
                if (control is TableLayoutPanel || control is Button) control.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // A Progress created on the UI thread posts its callback back to that thread, so
                // the worker's (percent, message) reports can update controls safely.
                var reporter = new Progress<Tuple<int, string>>(pair =>
                {
                    progress.Value = pair.Item1; progress.Invalidate();
                    status.Text = pair.Item2 + "  ·  " + pair.Item1 + "%";
                });
                // Report is an explicit interface member, hence the cast; after the await the code
                // is back on the UI thread, and the returned path becomes the one the options page
                // uses.
                installed = await System.Threading.Tasks.Task.Run(() => Install.Run(disc_path, arcade_path, n64_path, destination,
                    (v, message) => ((IProgress<Tuple<int, string>>)reporter).Report(Tuple.Create(v, message))));
                OptionsPage();
            }
            catch (Exception ex) { status.Text = "Installation stopped."; ShowError(ex); }
            finally
            {
                busy = false;
                // After a success this re-enables the options page's controls, because the setup
                // controls were disposed by OptionsPage.
                foreach (Control control in page.Controls) control.Enabled = true;
                // The switch is disposed once OptionsPage has run, so it is touched only after a
                // failure, where updateMode re-disables the ROM rows if it is unchecked.
                if (!full.IsDisposed)
                {
                    full.Enabled = true;
                    updateMode();
                }
                UseWaitCursor = false;
            }
        });
        Add(install);
        AcceptButton = install;
    }

    void ShowError(Exception e)
    {
        MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    static ComboBox List(string[] items, int selected)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 242, FlatStyle = FlatStyle.Flat, BackColor = Night, ForeColor = Ink };
        box.DrawMode = DrawMode.OwnerDrawFixed;
        box.DrawItem += (sender, e) =>
        {
            // Index is -1 when no item is being drawn.
            if (e.Index < 0) return;
            bool highlighted = (e.State & DrawItemState.Selected) != 0;
            using (var back = new System.Drawing.SolidBrush(highlighted ? PanelColor : Night)) e.Graphics.FillRectangle(back, e.Bounds);
            TextRenderer.DrawText(e.Graphics, items[e.Index], box.Font, e.Bounds, Ink, TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        };
        box.Items.AddRange(items); box.SelectedIndex = selected; return box;
    }

    void Row(string label, Control control)
    {
        Add(Caption(label));
        control.AccessibleName = label;
        Add(control);
    }

    static NumericUpDown Number(int value, int low, int high)
    {
        // Initializers assign in order, so Minimum and Maximum are set before Value; a value
        // outside low..high throws ArgumentOutOfRangeException.
        return new NumericUpDown { BackColor = Night, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle,
            Minimum = low, Maximum = high, Value = value, Width = 87 };
    }

    float DpiScale()
    {
        using (var graphics = CreateGraphics()) return graphics.DpiX / 96f;
    }

    void OptionsPage()
    {
        ResetPage();
        // Keeps the width and sets the height to 650 units scaled by the current DPI.
        ClientSize = new System.Drawing.Size(ClientSize.Width, (int)(650 * DpiScale()));
        Title("Controls & video");
        var s = Settings.Read(installed);

        var panels = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, RowCount = 1,
            Margin = new Padding(0, 0, 0, 12) };
        panels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var controls = Card("Controls");
        var display = Card("Video");
        controls.Margin = new Padding(0, 0, 6, 0);
        display.Margin = new Padding(6, 0, 0, 0);
        panels.Controls.Add(controls, 0, 0);
        panels.Controls.Add(display, 1, 0);
        Add(panels);
        section = controls;

        // "Auto" maps to 0, "Keyboard" to 1, and any other string to 2; save maps the index back
        // to a name.
        var device = List(new[] { "Use menu input device", "Keyboard", "Controller" }, s.Device == "Auto" ? 0 : s.Device == "Keyboard" ? 1 : 2);
        var configs = new[] { "Use in-game selection", "Standard 1", "Standard 2", "Standard 3", "Standard 4", "Twin engine 1", "Twin engine 2", "Twin engine 3", "Twin engine 4" };
        // The combo index is the scheme plus one, so a stored -1 selects "Use in-game selection";
        // save subtracts the one again.
        var p1 = List(configs, s.P1 + 1);
        var p2 = List(configs, s.P2 + 1);
        Row("Player 1 device", device);
        Row("Player 1 scheme", p1);
        Row("Player 2 scheme", p2);
        var bindings = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = Padding.Empty };
        bindings.Controls.Add(ActionButton("Keyboard bindings…", (sender, e) =>
        {
            // Passes whether Player 1's choice is a twin-engine entry (index 5 or more); the
            // result is stored in s only on OK and reaches disk only when save runs.
            using (var dialog = new BindingEditor(s.Keyboard, p1.SelectedIndex >= 5))
                if (dialog.ShowDialog(this) == DialogResult.OK) s.Keyboard = dialog.LayoutDraft;
        }));
        bindings.Controls.Add(ActionButton("Controller bindings…", (sender, e) =>
        {
            // Gives the editor zero-based scheme numbers; index 0 (in-game selection) and index 1
            // (Standard 1) both become 0.
            using (var dialog = new PadEditor(s.Controllers, Math.Max(0, p1.SelectedIndex - 1), Math.Max(0, p2.SelectedIndex - 1)))
                if (dialog.ShowDialog(this) == DialogResult.OK) s.Controllers = dialog.Draft;
        }));
        Add(bindings);

        // Rows from here go into the Video card until section is set back to null.
        section = display;
        var max = new Switch { Text = "Start maximized", Checked = s.Maximized };
        Add(max);
        var dimensions = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        NumericUpDown w = Number(s.Width, 640, 3840), h = Number(s.Height, 448, 2160);
        w.AccessibleName = "Window width"; h.AccessibleName = "Window height";
        dimensions.Controls.Add(w);
        dimensions.Controls.Add(Caption("×"));
        dimensions.Controls.Add(h);
        Row("Window size", dimensions);
        // Set once now and again on every toggle, so the size boxes are disabled whenever the
        // window starts maximized.
        dimensions.Enabled = !max.Checked;
        max.CheckedChanged += (sender, e) => dimensions.Enabled = !max.Checked;
        var wide = new Switch { Text = "Widescreen", Checked = s.Widescreen };
        var fxaa = new Switch { Text = "FXAA edge smoothing", Checked = s.Fxaa };
        Add(wide);
        Add(fxaa);
        section = null;
        var notice = Caption("Settings apply the next time the game starts.");
        Add(notice);

        // Copies every control into s and writes it; both Save settings and Play call it, so Play
        // always stores the current choices first.
        Action save = () =>
        {
            s.Device = new[] { "Auto", "Keyboard", "Controller" }[device.SelectedIndex];
            s.P1 = p1.SelectedIndex - 1;
            s.P2 = p2.SelectedIndex - 1;
            s.Width = (int)w.Value; s.Height = (int)h.Value; s.Maximized = max.Checked;
            s.Widescreen = wide.Checked; s.Fxaa = fxaa.Checked;
            s.Save(installed);
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 10, 0, 0) };
        buttons.Controls.Add(ActionButton("Save settings", (sender, e) =>
        {
            try { save(); notice.Text = "Saved. Settings apply on the next launch."; }
            catch (Exception ex) { ShowError(ex); }
        }));
        var play = ActionButton("Play", (sender, e) =>
        {
            try
            {
                save();
                // Starts the game from the install folder without the shell; the launcher closes
                // only if Start returns without throwing, otherwise the error is shown and the
                // form stays open.
                Process.Start(new ProcessStartInfo(System.IO.Path.Combine(installed, Install.Game))
                {
                    Arguments = testPlayCapture ? "--assets ." : "", WorkingDirectory = installed, UseShellExecute = false, CreateNoWindow = true
                });
                Close();
            }
            catch (Exception ex) { ShowError(ex); }
        });
        buttons.Controls.Add(play);
        // BeginInvoke delays the click until the Shown event has finished.
        if (testPlayCapture) Shown += (sender, e) => BeginInvoke(new Action(play.PerformClick));
        buttons.Controls.Add(ActionButton("Open game folder", (sender, e) =>
        {
            // Quoted so a path with spaces reaches Explorer as one argument.
            try { Process.Start("explorer.exe", "\"" + installed + "\""); }
            catch (Exception ex) { ShowError(ex); }
        }));
        Add(buttons);
    }
}
