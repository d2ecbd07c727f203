using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Reads USB joysticks through SDL2, the library the game reads them with. Devices that SDL
/// recognises as game controllers are left to Controller bindings.
/// </summary>
sealed class JoystickInput : IDisposable {
  const uint Subsystems = 0x200 | 0x2000; // SDL_INIT_JOYSTICK | SDL_INIT_GAMECONTROLLER
  [StructLayout(LayoutKind.Sequential)] struct SdlGuid { public ulong low, high; }
  [DllImport("SDL2")] static extern int SDL_InitSubSystem(uint flags);
  [DllImport("SDL2")] static extern void SDL_QuitSubSystem(uint flags);
  [DllImport("SDL2")] static extern IntPtr SDL_RWFromFile(string file, string mode);
  [DllImport("SDL2")] static extern int SDL_GameControllerAddMappingsFromRW(IntPtr rw, int free);
  [DllImport("SDL2")] static extern void SDL_JoystickUpdate();
  [DllImport("SDL2")] static extern int SDL_NumJoysticks();
  [DllImport("SDL2")] static extern IntPtr SDL_JoystickNameForIndex(int index);
  [DllImport("SDL2")] static extern SdlGuid SDL_JoystickGetDeviceGUID(int index);
  [DllImport("SDL2")] static extern void SDL_JoystickGetGUIDString(SdlGuid guid, byte[] text, int size);
  [DllImport("SDL2")] static extern int SDL_JoystickGetDeviceInstanceID(int index);
  [DllImport("SDL2")] static extern int SDL_IsGameController(int index);
  [DllImport("SDL2")] static extern IntPtr SDL_JoystickOpen(int index);
  [DllImport("SDL2")] static extern void SDL_JoystickClose(IntPtr joystick);
  [DllImport("SDL2")] static extern int SDL_JoystickGetAttached(IntPtr joystick);
  [DllImport("SDL2")] static extern int SDL_JoystickNumButtons(IntPtr joystick);
  [DllImport("SDL2")] static extern int SDL_JoystickNumHats(IntPtr joystick);
  [DllImport("SDL2")] static extern int SDL_JoystickNumAxes(IntPtr joystick);
  [DllImport("SDL2")] static extern byte SDL_JoystickGetButton(IntPtr joystick, int button);
  [DllImport("SDL2")] static extern byte SDL_JoystickGetHat(IntPtr joystick, int hat);
  [DllImport("SDL2")] static extern short SDL_JoystickGetAxis(IntPtr joystick, int axis);

  /// <summary>
  /// Id is the SDL GUID, the same for every device of one model, and Instance tells attached
  /// devices apart.
  /// </summary>
  public sealed class Device {
    public string Id, Name;
    public int Instance;
    public override string ToString() { return Name; }
  }

  public sealed class Sample {
    public bool[] Buttons;
    public int[] Hats, Axes;
  }

  IntPtr joystick;

  /// <summary>
  /// The game's gamecontrollerdb.txt in the install folder, when there is one, adds to the
  /// gamepads that SDL recognises.
  /// </summary>
  public JoystickInput(string installed) {
    SDL_InitSubSystem(Subsystems);
    var db = Path.Combine(installed ?? "", "gamecontrollerdb.txt");
    if (File.Exists(db)) SDL_GameControllerAddMappingsFromRW(SDL_RWFromFile(db, "rb"), 1);
  }

  public List<Device> Scan() {
    SDL_JoystickUpdate();
    var devices = new List<Device>();
    for (var i = 0; i < SDL_NumJoysticks(); i++) {
      var text = new byte[33];
      SDL_JoystickGetGUIDString(SDL_JoystickGetDeviceGUID(i), text, text.Length);
      devices.Add(new Device { Id = System.Text.Encoding.ASCII.GetString(text).TrimEnd('\0'), Instance = SDL_JoystickGetDeviceInstanceID(i),
        Name = Marshal.PtrToStringAnsi(SDL_JoystickNameForIndex(i)) ?? "Joystick " + (i + 1) });
    }
    return devices;
  }

  /// <summary>
  /// Opens the device for Read, closing the one before. False for null, a device no longer
  /// attached, or a recognised gamepad.
  /// </summary>
  public bool Select(Device device) {
    if (joystick != IntPtr.Zero) SDL_JoystickClose(joystick);
    joystick = IntPtr.Zero;
    if (device == null) return false;
    SDL_JoystickUpdate();
    for (var i = 0; i < SDL_NumJoysticks(); i++)
      if (SDL_JoystickGetDeviceInstanceID(i) == device.Instance) {
        if (SDL_IsGameController(i) != 0) return false;
        joystick = SDL_JoystickOpen(i);
        return joystick != IntPtr.Zero;
      }
    return false;
  }

  /// <summary>
  /// Null when no device is selected or the selected one is gone.
  /// </summary>
  public Sample Read() {
    SDL_JoystickUpdate();
    if (joystick == IntPtr.Zero || SDL_JoystickGetAttached(joystick) == 0) return null;
    var sample = new Sample { Buttons = new bool[SDL_JoystickNumButtons(joystick)], Hats = new int[SDL_JoystickNumHats(joystick)], Axes = new int[SDL_JoystickNumAxes(joystick)] };
    for (var i = 0; i < sample.Buttons.Length; i++) sample.Buttons[i] = SDL_JoystickGetButton(joystick, i) != 0;
    for (var i = 0; i < sample.Hats.Length; i++) sample.Hats[i] = SDL_JoystickGetHat(joystick, i);
    for (var i = 0; i < sample.Axes.Length; i++) sample.Axes[i] = SDL_JoystickGetAxis(joystick, i);
    return sample;
  }

  public void Dispose() {
    if (joystick != IntPtr.Zero) SDL_JoystickClose(joystick);
    joystick = IntPtr.Zero;
    SDL_QuitSubSystem(Subsystems);
  }
}
