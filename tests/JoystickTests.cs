/*
 * Exercises joystick binding through JoystickEditor with an SDL virtual joystick that only these
 * tests attach, and checks JoystickLayout's Detect, Assign, Encode and Describe directly on
 * hand-built samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

public class JoystickTests
{
    // SDL's own virtual joystick stands in for a USB device; only the tests attach it.
    const string Sdl = "libSDL2-2.0.so.0";
    [DllImport(Sdl)] static extern int SDL_InitSubSystem(uint flags);
    [DllImport(Sdl)] static extern int SDL_JoystickAttachVirtual(int type, int axes, int buttons, int hats);
    [DllImport(Sdl)] static extern int SDL_JoystickDetachVirtual(int index);
    [DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int index);
    [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
    [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualHat(IntPtr joystick, int hat, byte value);
    [DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);

    /// <summary>
    /// Selects the row, clicks Listen, runs press, then pumps messages every 20 ms, up to 100
    /// times, until the row's input column leaves "Unbound"; on timeout the result is still
    /// "Unbound".
    /// </summary>
    static string Bind(JoystickEditor editor, int row, Action press)
    {
        var list = LauncherTests.All(editor).OfType<ListView>().Single();
        list.Items[row].Selected = true; Application.DoEvents();
        LauncherTests.Click(editor, "Listen");
        press();
        for (int i = 0; i < 100 && list.Items[row].SubItems[1].Text == "Unbound"; i++) { System.Threading.Thread.Sleep(20); Application.DoEvents(); }
        return list.Items[row].SubItems[1].Text;
    }

    [Fact]
    public void ScreenListsAVirtualJoystickAndListenBindsItsInputs()
    {
        SDL_InitSubSystem(0x200);
        // Two axes, four buttons and one hat; the handle opened next is what the SetVirtual calls
        // move.
        int index = SDL_JoystickAttachVirtual(4, 2, 4, 1);
        var stick = SDL_JoystickOpen(index);
        using (var editor = new JoystickEditor(null, new Dictionary<string, string>(), "", id => null))
        {
            editor.Show(); Application.DoEvents();
            var devices = LauncherTests.All(editor).OfType<ComboBox>().Single();
            Assert.Equal(1, devices.Items.Count);
            var id = ((JoystickInput.Device)devices.SelectedItem).Id;
            // Rows follow JoystickLayout.Targets, so row 0 is "a", row 2 "dpup" and row 6 "leftx";
            // Describe numbers from 1, so button 2 reads "Button 3".
            Assert.Equal("Button 3", Bind(editor, 0, () => SDL_JoystickSetVirtualButton(stick, 2, 1)));
            Assert.Equal("Hat 1 up", Bind(editor, 2, () => SDL_JoystickSetVirtualHat(stick, 0, 1)));
            // 32767 against a resting baseline passes Travel, and leftx moving up binds "a0"
            // uninverted.
            Assert.Equal("Axis 1", Bind(editor, 6, () => SDL_JoystickSetVirtualAxis(stick, 0, 32767)));
            Assert.Contains("a:b2", editor.Draft[id]); Assert.Contains("leftx:a0", editor.Draft[id]);
            LauncherTests.All(editor).OfType<CheckBox>().Single().Checked = true;
            Assert.Equal(id, editor.FirstJoystick);
            LauncherTests.Click(editor, "Remove mapping");
            // Removing the mapping clears FirstJoystick and leaves only the dead zone.
            Assert.Equal("", editor.FirstJoystick); Assert.Equal("deadzone:10", editor.Draft[id]);
            SDL_JoystickDetachVirtual(index);
            LauncherTests.Click(editor, "Refresh");
            Assert.StartsWith("Connect a USB joystick", LauncherTests.All(editor).OfType<Label>().Last().Text);
        }
    }

    [Fact]
    public void DetectFollowsTheListenDirectionsAndEncodeRoundTrips()
    {
        // One axis holding v; the single button and hat stay 0 in both samples, so only the axis
        // can match.
        Func<int, JoystickInput.Sample> axis = v => new JoystickInput.Sample { Buttons = new bool[1], Hats = new int[1], Axes = new[] { v } };
        // A move of 1000 is below Travel, so nothing is detected.
        Assert.Null(JoystickLayout.Detect("leftx", axis(0), axis(1000)));
        Assert.Equal("a0~", JoystickLayout.Detect("leftx", axis(0), axis(-30000)));
        Assert.Equal("a0", JoystickLayout.Detect("lefty", axis(0), axis(-30000)));
        // From −32768 to 0 the delta is +32768, so the lever binds uninverted.
        Assert.Equal("a0", JoystickLayout.Detect("-lefty", axis(-32768), axis(0)));
        Assert.Equal("-a0", JoystickLayout.Detect("y", axis(0), axis(-30000)));
        var layout = new JoystickLayout("deadzone:25,b:h0.4");
        // Assigning h0.4 to "a" takes it from "b", so Encode writes just the dead zone and "a".
        layout.Assign("a", "h0.4");
        Assert.Equal("deadzone:25,a:h0.4", new JoystickLayout(layout.Encode()).Encode());
        Assert.Equal("Hat 1 down", JoystickLayout.Describe("h0.4"));
    }
}
