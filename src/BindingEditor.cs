/*
 * Edits bindings for two families, standard and twin engine, in a borderless dialog, writing only
 * to LayoutDraft. The constructor builds a fixed shell, and SwitchFamily rebuilds the two action
 * panels and their key buttons whenever the family changes or defaults are restored. Clicking a
 * key button sets listening. While the form is shown it is registered as an application message
 * filter, which turns key-down messages into scan codes for CaptureScan. CaptureScan checks each
 * key and stores it in the draft.
 */
using System.Drawing;
using System.Windows.Forms;

internal sealed class BindingEditor : Form, IMessageFilter
{
    static readonly Color Night = Color.FromArgb(17, 24, 34);
    static readonly Color PanelColor = Color.FromArgb(29, 40, 54);
    static readonly Color Ink = Color.FromArgb(239, 243, 247);
    static readonly Color Muted = Color.FromArgb(185, 199, 210);
    static readonly Color Gold = Color.FromArgb(255, 193, 68);
    /// <summary>
    /// Every edit in this dialog, including restoring defaults, is written here rather than to the
    /// layout passed in.
    /// </summary>
    public readonly KeyboardLayout LayoutDraft;
    readonly TableLayoutPanel body = new TableLayoutPanel();
    readonly Label status = new Label();
    /// <summary>
    /// Maps each action shown for the current family to its key button; SwitchFamily clears and
    /// refills it, and RefreshKeys repaints from it.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<BindingAction, Button> buttons = new System.Collections.Generic.Dictionary<BindingAction, Button>();
    /// <summary>
    /// Index 0 is Standard and 1 is Twin engine, matching the values of family.
    /// </summary>
    readonly Button[] tabs = new Button[2];
    /// <summary>
    /// Detected by the presence of the Mono.Runtime type; selects X11 keycode decoding in
    /// PreFilterMessage.
    /// </summary>
    static readonly bool OnMono = System.Type.GetType("Mono.Runtime") != null;
    /// <summary>
    /// Indexed by X keycode minus 104 for keycodes 104 to 119, giving scans in the 0x1xx extended
    /// form; the zero entry yields scan 0, which has no code, so CaptureScan reports that key
    /// unavailable.
    /// </summary>
    static readonly int[] XExtended = { 0x11c, 0x11d, 0x135, 0x137, 0x138, 0, 0x147, 0x148, 0x149, 0x14b, 0x14d, 0x14f, 0x150, 0x151, 0x152, 0x153 };
    /// <summary>
    /// Action awaiting a key, or null when no capture is running; gates both CaptureScan and the
    /// message filter.
    /// </summary>
    BindingAction listening;
    /// <summary>
    /// 0 or 1; picks the highlighted tab and which bindings LayoutDraft reads and writes.
    /// </summary>
    int family;

    public BindingEditor(KeyboardLayout original, bool twin)
    {
        LayoutDraft = original.Copy();
        family = twin ? 1 : 0;
        Text = "Keyboard bindings"; Font = new Font("Segoe UI", 10);
        BackColor = Night; ForeColor = Ink; AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(792, 620); Padding = new Padding(18);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 3 holds the action panels and takes all leftover height; the header, tabs, status
        // line and command bar size to their content.
        for (int row = 0; row < 6; row++) shell.RowStyles.Add(row == 3 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
        Controls.Add(shell);
        shell.Controls.Add(LabelFor("PLAYER 1   /   CONTROLS", 9, Gold, true), 0, 0);
        shell.Controls.Add(LabelFor("Keyboard bindings", 23, Ink, true), 0, 1);
        var switcher = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 3, 0, 10) };
        tabs[0] = ButtonFor("Standard", () => SwitchFamily(0));
        tabs[1] = ButtonFor("Twin engine", () => SwitchFamily(1));
        switcher.Controls.AddRange(tabs);
        shell.Controls.Add(switcher, 0, 2);
        body.Dock = DockStyle.Fill; body.ColumnCount = 2; body.RowCount = 1; body.Margin = Padding.Empty;
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        shell.Controls.Add(body, 0, 3);
        status.Dock = DockStyle.Fill; status.Height = 34; status.ForeColor = Muted; status.TextAlign = ContentAlignment.MiddleLeft;
        status.AccessibleRole = AccessibleRole.StatusBar; shell.Controls.Add(status, 0, 4);
        var commands = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Margin = Padding.Empty };
        commands.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        commands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        commands.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        commands.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Resets only the current family, then rebuilds the panels so the buttons show the
        // defaults and any pending capture is dropped.
        commands.Controls.Add(ButtonFor("Restore layout defaults", () => { LayoutDraft.Reset(family); SwitchFamily(family); }), 0, 0);
        var cancel = ButtonFor("Cancel", () => DialogResult = DialogResult.Cancel);
        // Esc closes the dialog through CancelButton, but during a capture the message filter
        // consumes Esc so it only cancels that capture.
        CancelButton = cancel; commands.Controls.Add(cancel, 2, 0);
        var save = ButtonFor("Use bindings", () => DialogResult = DialogResult.OK);
        save.BackColor = Gold; save.ForeColor = Night;
        commands.Controls.Add(save, 3, 0);
        shell.Controls.Add(commands, 0, 5);
        SwitchFamily(family);
    }

    void SwitchFamily(int next)
    {
        // Clearing listening and the map first means no action from the previous family can still
        // be captured or repainted.
        family = next; listening = null; buttons.Clear();
        while (body.Controls.Count > 0) body.Controls[0].Dispose();
        for (int i = 0; i < 2; i++) { tabs[i].BackColor = i == family ? Gold : PanelColor; tabs[i].ForeColor = i == family ? Night : Ink; }
        for (int col = 0; col < 2; col++)
        {
            var group = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = PanelColor, Margin = new Padding(col == 0 ? 0 : 5, 0, col == 0 ? 5 : 0, 0) };
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            group.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var title = LabelFor(col == 0 ? "Driving" : "Race actions", 12, Gold, true);
            group.Controls.Add(title, 0, 0); group.SetColumnSpan(title, 2); group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            int row = 1;
            // Actions whose Family is "Both" fill the right-hand panel (col 1); all others go
            // under Driving.
            foreach (var action in System.Linq.Enumerable.Where(KeyboardLayout.For(family), a => (a.Family == "Both") == (col == 1)))
            {
                // Lean actions get a marker that the note added below the standard Driving panel
                // explains.
                var label = LabelFor(action.Label + (action.Id.StartsWith("Lean") ? " ¹" : ""), 10, Ink, false);
                group.Controls.Add(label, 0, row);
                var button = ButtonFor("", () => Listen(action));
                button.AutoSize = false; button.Size = new Size(105, 29); button.Padding = Padding.Empty;
                button.AccessibleName = "Rebind " + action.Label;
                // Dictionary.Add throws if For yields the same action twice, so each action must
                // appear once per family.
                buttons.Add(action, button); group.Controls.Add(button, 1, row++);
                group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            if (col == 0 && family == 0) { var note = LabelFor("¹ Available with Standard 1.", 9, Muted, false); group.Controls.Add(note, 0, row++); group.SetColumnSpan(note, 2); group.RowStyles.Add(new RowStyle(SizeType.AutoSize)); }
            // The final row takes the spare height so the binding rows stay packed at the top.
            group.RowCount = row + 1; group.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            body.Controls.Add(group, col, 0);
        }
        RefreshKeys(); status.Text = "Select a key to change its binding.";
    }

    /// <summary>
    /// The button being captured shows a gold prompt; every other shows the name of its drafted
    /// code, with code 0 shown as Unbound.
    /// </summary>
    void RefreshKeys()
    {
        foreach (var item in buttons)
        {
            bool waiting = item.Key == listening;
            var b = item.Value; b.BackColor = waiting ? Gold : Night; b.ForeColor = waiting ? Night : Ink;
            b.Text = waiting ? "Press a key…" : PhysicalKeys.Name(LayoutDraft.Get(family, item.Key));
        }
    }

    void Listen(BindingAction a) { listening = a; RefreshKeys(); status.Text = "Press a key for " + a.Label + ".   Delete clears the binding.   Esc cancels."; }

    /// <summary>
    /// Expects a scan in the 0x1xx extended form used by PhysicalKeys and applies it to the
    /// listening action; it does nothing when no capture is running.
    /// </summary>
    internal void CaptureScan(int scan)
    {
        if (listening == null) return;
        // Scan 1 ends the capture and leaves the binding as it was.
        if (scan == 1) { listening = null; RefreshKeys(); status.Text = "Binding unchanged."; return; }
        // Scan 0x153 stores code 0, which shows as Unbound; any other scan goes through
        // PhysicalKeys, which returns -1 for scans it doesn't map.
        int code = scan == 0x153 ? 0 : PhysicalKeys.Code(scan);
        // Listening stays set, so the user can simply press another key.
        if (code < 0) { status.Text = "That key is unavailable for driving. Choose another key or press Esc."; return; }
        // Only bindings within the same family count, and code 0 never conflicts, so any number of
        // actions may be unbound.
        var conflict = System.Linq.Enumerable.FirstOrDefault(KeyboardLayout.For(family), a => a != listening && code != 0 && LayoutDraft.Get(family, a) == code);
        if (conflict != null) { status.Text = PhysicalKeys.Name(code) + " is assigned to " + conflict.Label + ". Clear that binding first or choose another key."; return; }
        // target is kept because listening is cleared before the status line is written.
        var target = listening; LayoutDraft.Set(family, target, code); listening = null; RefreshKeys();
        status.Text = target.Label + "   ·   " + PhysicalKeys.Name(code);
    }

    /// <summary>
    /// Registering on show and removing on close keeps a closed dialog from intercepting keys for
    /// the rest of the application.
    /// </summary>
    protected override void OnShown(System.EventArgs e) { base.OnShown(e); Application.AddMessageFilter(this); }
    protected override void OnFormClosed(FormClosedEventArgs e) { Application.RemoveMessageFilter(this); base.OnFormClosed(e); }
    public bool PreFilterMessage(ref Message m)
    {
        // Handles only key-down and system key-down messages, and only while capturing with focus
        // inside this form; everything else passes through.
        if (listening == null || !ContainsFocus || (m.Msg != 0x100 && m.Msg != 0x104)) return false;
        long l = m.LParam.ToInt64();
        // Mono's X11 driver sets bit 30 on every key-down, first press included, and bits 16 to 23
        // hold the X (evdev) keycode: 9 to 96 are the scan code plus 8, 104 to 119 the extended keys.
        int x = (int)((l >> 16) & 0xff);
        // Example: X keycode 38 gives scan 30 (0x1e); keycodes outside both ranges give scan 0.
        if (OnMono) CaptureScan(x >= 9 && x <= 96 ? x - 8 : x >= 104 && x <= 119 ? XExtended[x - 104] : 0);
        // On Windows bit 30 is set on auto-repeat, so only the first press is captured. Bits 16 to
        // 24 hold the scan code plus the extended flag, so extended 0x48 becomes 0x148.
        else if ((l & 0x40000000L) == 0) CaptureScan((int)((l >> 16) & 0x1ff));
        // Returning true consumes the key, including Windows auto-repeats that were not captured,
        // so the focused button and CancelButton never see it during a capture.
        return true;
    }

    /// <summary>
    /// Clicking the button runs action; foreach lambdas such as Listen(action) capture a fresh
    /// variable on each iteration.
    /// </summary>
    static Button ButtonFor(string text, System.Action action)
    {
        var b = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = PanelColor, ForeColor = Ink, Padding = new Padding(8, 2, 8, 2), Margin = new Padding(3) };
        b.FlatAppearance.BorderColor = Color.FromArgb(76, 96, 113); b.Click += (s, e) => action(); return b;
    }
    static Label LabelFor(string text, float size, Color color, bool bold)
    {
        return new Label { Text = text, ForeColor = color, AutoSize = true, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(2, 3, 2, 5), Anchor = AnchorStyles.Left };
    }
}
