/*
 * Shows a dialog that binds one USB joystick's buttons, hats and axes to game inputs, keeping
 * edits as encoded layout text per device id in Draft. Selecting a device loads its draft, or the
 * text from the read callback, into a JoystickLayout and lists one row per target. Listen takes a
 * baseline sample and starts a 35 ms timer. Poll then compares each new sample with that baseline
 * until a binding is detected, the device disappears, or 12 seconds pass. Every change goes
 * through Store, which re-encodes the layout into Draft and refreshes the rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

sealed class JoystickEditor : Form {
  readonly JoystickInput input;
  /// <summary>
  /// Returns stored layout text for a device id; called only when Draft has no entry for it.
  /// </summary>
  readonly Func<string, string> saved;
  /// <summary>
  /// Encoded layout text keyed by device id, edited in place by this dialog.
  /// </summary>
  public readonly Dictionary<string, string> Draft;
  readonly ComboBox devices = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 255 };
  readonly CheckBox first = new CheckBox { Text = "Use for Player 1 at startup", AutoSize = true };
  /// <summary>
  /// Id of the joystick used for Player 1 at startup; an empty string means none.
  /// </summary>
  public string FirstJoystick;
  readonly NumericUpDown zone = new NumericUpDown { Minimum = 0, Maximum = 30, Width = 54 };
  readonly ListView rows = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
  readonly Label status = new Label { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(0, 8, 0, 8) };
  readonly Timer timer;
  /// <summary>
  /// Sample taken when listening starts; Detect measures movement against it, which is why levers
  /// must rest at idle before binding.
  /// </summary>
  JoystickInput.Sample baseline;
  JoystickLayout layout;
  /// <summary>
  /// Target being bound, or null when not listening.
  /// </summary>
  string listening;
  DateTime deadline;

  JoystickInput.Device Selected { get { return devices.SelectedItem as JoystickInput.Device; } }
  /// <summary>
  /// Row i stands for Targets[i], because the rows are added from Labels in the same order.
  /// </summary>
  string Target { get { return rows.SelectedIndices.Count == 1 ? JoystickLayout.Targets[rows.SelectedIndices[0]] : null; } }

  static Button Button(string label, Action click) {
    var button = new Button {
      Text = label,
      AutoSize = true,
      FlatStyle = FlatStyle.Flat,
      BackColor = Color.FromArgb(32, 43, 57),
      ForeColor = Color.WhiteSmoke
    };
    button.Click += delegate { click(); };
    return button;
  }

  public JoystickEditor(string installed, Dictionary<string, string> changes, string firstJoystick, Func<string, string> read) {
    FirstJoystick = firstJoystick; saved = read;
    // Copied, so edits never touch the passed dictionary.
    Draft = new Dictionary<string, string>(changes);
    Text = "USB joystick bindings"; Font = new Font("Segoe UI", 10F);
    Padding = new Padding(16); BackColor = Color.FromArgb(17, 24, 34); ForeColor = Color.WhiteSmoke;
    StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(650, 545);
    MinimizeBox = false; MaximizeBox = false;
    var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
    for (var i = 0; i < 6; i++)
      layout.RowStyles.Add(new RowStyle(i == 3 ? SizeType.Percent : SizeType.AutoSize, i == 3 ? 100 : 0));
    this.Controls.Add(layout);
    layout.Controls.Add(new Label { Text = Text, AutoSize = true, Font = new Font(Font.FontFamily, 20F, FontStyle.Bold) }, 0, 0);
    layout.Controls.Add(new Label { Text = "For split throttles, choose a Twin engine scheme in Controls. Set both levers to idle before binding.", AutoSize = true, MaximumSize = new Size(600, 0) }, 0, 1);
    var controls = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
    layout.Controls.Add(controls, 0, 2);
    controls.Controls.Add(devices);
    controls.Controls.Add(Button("Refresh", Scan));
    controls.Controls.Add(new Label { Text = "Dead zone (%)", AutoSize = true, Padding = new Padding(8, 5, 0, 0) });
    controls.Controls.Add(zone);
    controls.Controls.Add(first);
    rows.Columns.Add("Game input", 330); rows.Columns.Add("Joystick input", 210);
    rows.BackColor = Color.FromArgb(28, 39, 52); rows.ForeColor = Color.WhiteSmoke;
    layout.Controls.Add(rows, 0, 3); layout.Controls.Add(status, 0, 4);
    var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
    layout.Controls.Add(actions, 0, 5);
    actions.Controls.Add(Button("Listen", Listen));
    actions.Controls.Add(Button("Clear", Clear));
    actions.Controls.Add(Button("Remove mapping", RemoveMapping));
    actions.Controls.Add(Button("Cancel", delegate { DialogResult = DialogResult.Cancel; }));
    actions.Controls.Add(Button("Use bindings", delegate { DialogResult = DialogResult.OK; }));
    input = new JoystickInput(installed);
    devices.SelectedIndexChanged += delegate { Choose(); };
    rows.DoubleClick += delegate { Listen(); };
    rows.SelectedIndexChanged += delegate { StopListening(); };
    // Here the local layout is the table panel, so the field is reached through this. Choose sets
    // zone.Value from a freshly loaded layout that already matches it, so loading a device stores
    // nothing.
    zone.ValueChanged += delegate {
      if (this.layout != null && this.layout.DeadZone != (int)zone.Value) { this.layout.DeadZone = (int)zone.Value; Store(); }
    };
    // Choose sets Checked while layout is null, so loading a device does not count as an edit.
    first.CheckedChanged += delegate {
      if (this.layout == null || Selected == null) return;
      if (first.Checked) FirstJoystick = Selected.Id;
      else if (FirstJoystick == Selected.Id) FirstJoystick = "";
      Store();
    };
    timer = new Timer { Interval = 35 };
    timer.Tick += delegate { Poll(); };
    Shown += delegate { Scan(); };
  }

  void StopListening() { timer.Stop(); listening = null; baseline = null; }

  /// <summary>
  /// Rescans and reselects the device with the same Instance if it is still present, otherwise the
  /// first one. With no devices, Choose runs directly to clear the rows and show the connect hint.
  /// </summary>
  void Scan() {
    var current = Selected == null ? -1 : Selected.Instance;
    devices.Items.Clear();
    foreach (var item in input.Scan()) devices.Items.Add(item);
    for (var i = 0; i < devices.Items.Count; i++)
      if (((JoystickInput.Device)devices.Items[i]).Instance == current) { devices.SelectedIndex = i; return; }
    if (devices.Items.Count > 0) devices.SelectedIndex = 0; else Choose();
  }

  /// <summary>
  /// Loads the selected device's draft, falling back to the read callback, and rebuilds one row per
  /// label. Nothing is listed when input.Select rejects the device.
  /// </summary>
  void Choose() {
    StopListening(); layout = null; rows.Items.Clear();
    if (!input.Select(Selected)) { status.Text = "Connect a USB joystick and click Refresh. Recognized gamepads use Controller bindings."; return; }
    string text;
    if (!Draft.TryGetValue(Selected.Id, out text)) text = saved(Selected.Id);
    first.Checked = FirstJoystick == Selected.Id;
    layout = new JoystickLayout(text);
    zone.Value = layout.DeadZone;
    foreach (var label in JoystickLayout.Labels) { var item = rows.Items.Add(label); item.SubItems.Add(""); }
    // Selecting the first row fires SelectedIndexChanged, which only stops listening.
    Render(); rows.Items[0].Selected = true;
    status.Text = "Select a row and click Listen. Bind Confirm, Back, and the D-pad for menus.";
  }

  void Render() {
    for (var i = 0; i < rows.Items.Count; i++) {
      string input;
      rows.Items[i].SubItems[1].Text = layout.Inputs.TryGetValue(JoystickLayout.Targets[i], out input) ? JoystickLayout.Describe(input) : "Unbound";
    }
  }

  /// <summary>
  /// Re-encodes the whole layout into Draft for the selected device and refreshes the binding
  /// column.
  /// </summary>
  void Store() { Draft[Selected.Id] = layout.Encode(); Render(); }
  void Clear() { StopListening();
    if (layout != null && Target != null) { layout.Inputs.Remove(Target); Store(); status.Text = "Binding cleared."; }
  }
  void RemoveMapping() {
    StopListening();
    // Unchecking first also clears FirstJoystick when it names this device.
    if (layout != null) { layout.Inputs.Clear(); first.Checked = false; Store(); status.Text = "Joystick mapping removed from this draft."; }
  }

  /// <summary>
  /// Each Listen restarts from a fresh baseline. The prompt depends on the target: names starting
  /// with - are throttle levers, x targets ask for right, and y targets ask for forward.
  /// </summary>
  void Listen() {
    StopListening();
    if (layout == null || Target == null) return;
    baseline = input.Read();
    if (baseline == null) { status.Text = "Joystick disconnected. Reconnect and click Refresh."; return; }
    // Gives the user 12 seconds; Poll checks the deadline on each 35 ms tick.
    listening = Target; deadline = DateTime.UtcNow.AddSeconds(12); timer.Start();
    status.Text = listening.StartsWith("-") ? "Move this lever from idle toward full throttle." :
      listening == "leftx" || listening == "rightx" ? "Move the stick right." :
      listening == "lefty" || listening == "righty" ? "Move the stick forward." :
      "Press a button, tap a hat direction, or move an axis toward its active end.";
  }

  void Poll() {
    var current = input.Read();
    if (current == null || DateTime.UtcNow > deadline) {
      StopListening();
      status.Text = current == null ? "Joystick disconnected. Reconnect and click Refresh." : "No input detected. Click Listen to try again.";
      return;
    }
    var detected = JoystickLayout.Detect(listening, baseline, current);
    // Null means nothing has moved enough yet, so polling continues.
    if (detected == null) return;
    layout.Assign(listening, detected); StopListening(); Store();
    status.Text = "Bound to " + JoystickLayout.Describe(detected) + ".";
  }

  protected override void Dispose(bool disposing) {
    // The timer and the joystick reader belong to this form and are released with it.
    if (disposing) { timer.Dispose(); if (input != null) input.Dispose(); }
    base.Dispose(disposing);
  }
}
