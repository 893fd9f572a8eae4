/*
 * Turns WPF key events into calls to KeyboardControllerBase's SendKeyEventAsync. The down and up
 * handlers mark the event handled and use SystemKey for System keys. They read the event's private
 * extended-key flag by reflection and convert the Key to a virtual-key code, folding left and
 * right Shift and left Alt into their generic codes. SendKeyEx routes arrows through the same
 * handlers and converts IME-processed keys from their scan code.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard;

namespace GalreRo.RemoteCoreSDK.Viewer.WPF.Input
{
  internal class KeyboardController : KeyboardControllerBase
  {
    private static class InputHelper
    {
      /// <summary>
      /// Each field name is looked up once; later reads reuse the cached FieldInfo.
      /// </summary>
      private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();

      public static T GetValue<T>(KeyEventArgs inst, string fieldName)
      {
        if (!Fields.TryGetValue(fieldName, out FieldInfo fieldInfo))
        {
          fieldInfo = typeof(KeyEventArgs).GetField(fieldName,
            BindingFlags.NonPublic | BindingFlags.Instance);
          Fields[fieldName] = fieldInfo;
        }

        return (T)fieldInfo.GetValue(inst);
      }
    }

    /// <summary>
    /// KeyDown is marked handled, so WPF makes no char of the key: the base sends the key's char.
    /// </summary>
    public KeyboardController()
      : base(true, true)
    {
    }

    public async void KeyDownHandler(object sender, KeyEventArgs e)
    {
      // Set before the await, so the event is already handled when the async method returns to
      // WPF.
      e.Handled = true;
      await SendKey(e, true);
    }

    public void PreviewKeyDownHandler(object sender, KeyEventArgs e)
    {
      // With Alt held, numpad digits arrive as Key.System; forwarding them here passes Alt plus
      // numpad sequences on.
      if (e.Key == Key.System && e.SystemKey >= Key.NumPad0 && e.SystemKey <= Key.NumPad9)
      {
        KeyDownHandler(sender, e);
      }
    }

    public async void KeyUpHandler(object sender, KeyEventArgs e)
    {
      e.Handled = true;
      await SendKey(e, false);
    }

    public static Key GetKey(KeyEventArgs args) => args.Key == Key.System ? args.SystemKey : args.Key;

    private Task SendKey(KeyEventArgs e, bool down)
    {
      Key key = GetKey(e);
      var isExtended = InputHelper.GetValue<bool>(e, "_isExtendedKey");
      // Bit 24 is the extended-key flag in Win32 key message data.
      return isExtended ? SendKey(key, down, 1u << 24) : SendKey(key, down);
    }

    public async Task SendKeyEx(KeyEventArgs args, bool down)
    {
      switch (args.Key)
      {
        case Key.Left:
        case Key.Up:
        case Key.Right:
        case Key.Down:
        // Arrows go through KeyDownHandler or KeyUpHandler, which also mark the event handled.
        if (down)
          KeyDownHandler(this, args);
        else
          KeyUpHandler(this, args);
        break;
        case Key.ImeProcessed:
        var isExtended = InputHelper.GetValue<bool>(args, "_isExtendedKey");
        var scanCode = InputHelper.GetValue<int>(args, "_scanCode");
        // Extended keys carry the 0xE0 prefix in the high byte, e.g. scan code 0x48 becomes 0xE048
        // before being mapped to a virtual-key code.
        if (isExtended)
          scanCode += 0xE000;

        var keyCode = Win32.MapVirtualKey((uint)scanCode, 3);
        await SendKey(keyCode, down);
        break;
      }
    }

    private async Task SendKey(Key key, bool down, uint addKeyData = 0)
    {
      // Without the low-level hook, the Windows keys are dropped and never sent.
      if (!IsLowLevelHookRegistered)
      {
        if (key == Key.LWin || key == Key.RWin)
        {
          return;
        }
      }

      var keyCode = KeyInterop.VirtualKeyFromKey(key);
      await SendKey(keyCode, down, addKeyData);
    }

    private Task SendKey(int keyCode, bool down, uint addKeyData = 0)
    {
      // 0xA0 and 0xA1 (left and right Shift) become 0x10, and 0xA4 (left Alt) becomes 0x12; other
      // codes pass unchanged.
      if (keyCode == 0xA0 || keyCode == 0xA1) keyCode = 0x10;
      if (keyCode == 0xA4) keyCode = 0x12;

      return SendKeyEventAsync(keyCode, down, addKeyData);
    }
  }
}
