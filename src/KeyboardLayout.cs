using System;
using System.Linq;

/// <summary>
/// One keyboard action. Family is "Both" for race actions shared by the two families, otherwise
/// the family that drives with it.
/// </summary>
internal sealed class BindingAction
{
    public readonly string Id, Label, Family;
    public BindingAction(string id, string label, string family) { Id = id; Label = label; Family = family; }
}

/// <summary>
/// The keys of both families, as PhysicalKeys codes with 0 for unbound. Family 0 is Standard and
/// 1 is Twin engine; each family keeps its own copy of the shared race actions.
/// </summary>
internal sealed class KeyboardLayout
{
    static readonly string[] Families = { "Standard", "Twin" };
    static readonly BindingAction[] All = {
        new BindingAction("Throttle", "Throttle", "Standard"), new BindingAction("Brake", "Brake", "Standard"),
        new BindingAction("SteerLeft", "Steer left", "Standard"), new BindingAction("SteerRight", "Steer right", "Standard"),
        new BindingAction("PitchUp", "Pitch up", "Standard"), new BindingAction("PitchDown", "Pitch down", "Standard"),
        new BindingAction("LeanLeft", "Zero-G lean left", "Standard"), new BindingAction("LeanRight", "Zero-G lean right", "Standard"),
        new BindingAction("LeftEngineForward", "Left engine forward", "Twin"), new BindingAction("LeftEngineReverse", "Left engine reverse", "Twin"),
        new BindingAction("RightEngineForward", "Right engine forward", "Twin"), new BindingAction("RightEngineReverse", "Right engine reverse", "Twin"),
        new BindingAction("Boost", "Boost", "Both"), new BindingAction("Repair", "Repair", "Both"),
        new BindingAction("Powerslide", "Powerslide", "Both"), new BindingAction("CycleCamera", "Cycle camera", "Both"),
        new BindingAction("LookLeft", "Look left", "Both"), new BindingAction("LookRight", "Look right", "Both"),
        new BindingAction("ResetPod", "Reset pod", "Both")
    };
    /// <summary>
    /// Defaults in the order of All: arrows, W/S, Z/X, then Space, R, Left Shift, C, Q, E and F.
    /// No two actions of one family share a key.
    /// </summary>
    static readonly int[] Defaults = { 82, 81, 80, 79, 26, 22, 29, 27, 26, 22, 82, 81, 44, 21, 225, 6, 20, 8, 9 };
    readonly int[][] codes = { (int[])Defaults.Clone(), (int[])Defaults.Clone() };

    public static BindingAction[] For(int family) { return All.Where(a => a.Family == "Both" || a.Family == Families[family]).ToArray(); }
    public KeyboardLayout Copy() { var copy = new KeyboardLayout(); for (int f = 0; f < 2; f++) codes[f].CopyTo(copy.codes[f], 0); return copy; }
    public void Reset(int family) { Defaults.CopyTo(codes[family], 0); }
    public int Get(int family, BindingAction action) { return codes[family][Array.IndexOf(All, action)]; }
    public void Set(int family, BindingAction action, int code) { codes[family][Array.IndexOf(All, action)] = code; }

    /// <summary>
    /// Family 1 gives section "KeyboardTwin", with one key per action Id.
    /// </summary>
    static string Section(int family) { return "Keyboard" + Families[family]; }

    /// <summary>
    /// A value is taken only if it is 0 or a code that PhysicalKeys names; anything else keeps the
    /// default.
    /// </summary>
    public void Load(Func<string, string, string> read)
    {
        for (int f = 0; f < 2; f++)
            foreach (var action in For(f))
            {
                int code;
                if (int.TryParse(read(Section(f), action.Id), out code) && (code == 0 || !PhysicalKeys.Name(code).StartsWith("Scan "))) Set(f, action, code);
            }
    }

    public void Write(Action<string, string, string> write)
    {
        for (int f = 0; f < 2; f++) foreach (var action in For(f)) write(Section(f), action.Id, Get(f, action).ToString());
    }
}
