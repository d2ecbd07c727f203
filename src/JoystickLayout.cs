using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One joystick's bindings: game targets (SDL game controller names) to joystick inputs written
/// as SDL mappings write them: "b3" is button 3, "h0.4" hat 0 pointing down, "a2" axis 2, "a2~"
/// axis 2 inverted, and "+a2" or "-a2" one half of axis 2.
/// </summary>
sealed class JoystickLayout {
  public static readonly string[] Targets = {
    "a", "b", "dpup", "dpdown", "dpleft", "dpright", "leftx", "lefty", "rightx", "righty", "-lefty", "-righty",
    "lefttrigger", "righttrigger", "leftshoulder", "rightshoulder", "x", "y", "back", "start" };
  public static readonly string[] Labels = {
    "Confirm (A)", "Back (B)", "D-pad up", "D-pad down", "D-pad left", "D-pad right", "Left stick X (steering)",
    "Left stick Y (pitch)", "Right stick X", "Right stick Y", "Left throttle lever (Twin engine)", "Right throttle lever (Twin engine)",
    "Left trigger", "Right trigger", "Left shoulder", "Right shoulder", "X", "Y", "Back / Select", "Start" };
  /// <summary>
  /// An axis counts as moved once it is this far from the baseline, about half its full range.
  /// </summary>
  const int Travel = 16384;
  public int DeadZone = 10;
  public readonly Dictionary<string, string> Inputs = new Dictionary<string, string>();

  /// <summary>
  /// Reads the text that Encode writes, such as "deadzone:15,a:b0,dpup:h0.1". Unknown targets and
  /// a dead zone outside 0–30 are ignored.
  /// </summary>
  public JoystickLayout(string text) {
    foreach (var part in (text ?? "").Split(',')) {
      var pair = part.Split(new[] { ':' }, 2);
      int zone;
      if (pair.Length != 2) continue;
      if (pair[0] == "deadzone" && int.TryParse(pair[1], out zone) && zone >= 0 && zone <= 30) DeadZone = zone;
      else if (Targets.Contains(pair[0]) && pair[1].Length > 0) Inputs[pair[0]] = pair[1];
    }
  }

  public string Encode() {
    return string.Join(",", new[] { "deadzone:" + DeadZone }.Concat(Targets.Where(Inputs.ContainsKey).Select(t => t + ":" + Inputs[t])));
  }

  /// <summary>
  /// Any other target that held input loses it, so one input drives one target.
  /// </summary>
  public void Assign(string target, string input) {
    foreach (var other in Inputs.Where(pair => pair.Value == input).Select(pair => pair.Key).ToList()) Inputs.Remove(other);
    Inputs[target] = input;
  }

  public static string Describe(string input) {
    int number;
    var half = input[0] == '+' || input[0] == '-' ? input.Substring(0, 1) : "";
    var body = input.Substring(half.Length).TrimEnd('~');
    if (body.StartsWith("h")) {
      var hat = body.Substring(1).Split('.');
      var direction = new[] { "up", "right", "down", "left" }.Where((name, bit) => (int.Parse(hat[1]) & 1 << bit) != 0);
      return "Hat " + (int.Parse(hat[0]) + 1) + " " + string.Join("-", direction);
    }
    if (!int.TryParse(body.Substring(1), out number)) return input;
    if (body[0] == 'b') return "Button " + (number + 1);
    return "Axis " + (number + 1) + (half == "+" ? " +" : half == "-" ? " −" : "") + (input.EndsWith("~") ? " (inverted)" : "");
  }

  /// <summary>
  /// Returns the first new input between baseline and current, or null. An axis for a lever ("-"
  /// target) or an x target binds as it is when it moved up, and inverted when it moved down; a y
  /// target the other way round, since forward is negative. Any other target takes the half of the
  /// axis that it moved toward.
  /// </summary>
  public static string Detect(string target, JoystickInput.Sample baseline, JoystickInput.Sample current) {
    for (var i = 0; i < current.Buttons.Length && i < baseline.Buttons.Length; i++)
      if (current.Buttons[i] && !baseline.Buttons[i]) return "b" + i;
    for (var i = 0; i < current.Hats.Length && i < baseline.Hats.Length; i++)
      if (current.Hats[i] != 0 && baseline.Hats[i] == 0) return "h" + i + "." + current.Hats[i];
    for (var i = 0; i < current.Axes.Length && i < baseline.Axes.Length; i++) {
      var delta = current.Axes[i] - baseline.Axes[i];
      if (Math.Abs(delta) < Travel) continue;
      if (target.StartsWith("-") || target == "leftx" || target == "rightx") return "a" + i + (delta > 0 ? "" : "~");
      if (target == "lefty" || target == "righty") return "a" + i + (delta < 0 ? "" : "~");
      return (delta > 0 ? "+a" : "-a") + i;
    }
    return null;
  }
}
