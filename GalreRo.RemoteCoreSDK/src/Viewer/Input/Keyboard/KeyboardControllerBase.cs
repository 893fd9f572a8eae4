using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace GalreRo.RemoteCoreSDK.Viewer.Input.Keyboard
{
    /// <summary>
    /// Turns Windows virtual keys (with their key data, the lParam of a key message) and chars
    /// into X keysyms for the core's key events. A key that also arrives as a char is sent once:
    /// keys that type a char go out on the char, unless Ctrl or Alt is held, when they go out as
    /// keys and their char is dropped. Where no char follows a key (WPF, whose handled KeyDown
    /// makes none), such a key goes out as the keysym of the char it types.
    /// </summary>
    public abstract class KeyboardControllerBase : IKeyEventsProcessor, IDisposable
    {
        private const uint ExtendedKey = 1u << 24;
        private const uint KeyUp = 1u << 31;
        private const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkLWin = 0x5B, VkRWin = 0x5C;
        private const int VkLControl = 0xA2, VkRControl = 0xA3, VkLMenu = 0xA4, VkRMenu = 0xA5;
        private const uint XkControlL = 0xFFE3, XkAltL = 0xFFE9, XkDelete = 0xFFFF;

        private readonly bool _disableWinKeys;
        private readonly bool _noCharsFollowKeys;
        private readonly object _lock = new object();
        private readonly Dictionary<int, uint> _pressed = new Dictionary<int, uint>();
        private readonly HashSet<int> _modifiers = new HashSet<int>();
        private IRFBKeyEventsSender _sender;
        private bool _dropNextChar;
        private IntPtr _hook = IntPtr.Zero;
        private Win32.LowLevelKeyboardProc _hookProc;

        protected KeyboardControllerBase(bool disableWinKeys, bool noCharsFollowKeys = false)
        {
            _disableWinKeys = disableWinKeys;
            _noCharsFollowKeys = noCharsFollowKeys;
        }

        /// <summary>
        /// While true, nothing is sent.
        /// </summary>
        public bool IsBlocked { get; set; }

        public bool IsLowLevelHookRegistered => _hook != IntPtr.Zero;

        public void SetSender(IRFBKeyEventsSender sender) => _sender = sender;

        public void ResetSender() => _sender = null;

        /// <summary>
        /// A virtual key going down or up; addKeyData is the key message's lParam (bits 16-23 the
        /// scan code, bit 24 the extended-key flag).
        /// </summary>
        public Task SendKeyEventAsync(int virtKey, bool down, uint addKeyData = 0)
        {
            return Send(Decode(virtKey, down, addKeyData));
        }

        public Task SendCharEventAsync(char charCode)
        {
            return Send(DecodeChar(charCode));
        }

        /// <summary>
        /// Ctrl+Alt+Del, pressed and released.
        /// </summary>
        public void SendCAD()
        {
            SendSymbols(true, XkControlL, XkAltL, XkDelete).GetAwaiter().GetResult();
            SendSymbols(false, XkDelete, XkAltL, XkControlL).GetAwaiter().GetResult();
        }

        [Obsolete("Use ProcessKeyEventAsync instead")]
        public void ProcessKeyEvent(ushort virtKey, uint addKeyData) => ProcessKeyEventAsync(virtKey, addKeyData).GetAwaiter().GetResult();

        /// <summary>
        /// Bit 31 of addKeyData, the transition state, tells a release from a press.
        /// </summary>
        public Task ProcessKeyEventAsync(ushort virtKey, uint addKeyData) => SendKeyEventAsync(virtKey, (addKeyData & KeyUp) == 0, addKeyData);

        [Obsolete("Use ProcessCharEventAsync instead")]
        public void ProcessCharEvent(char charCode) => ProcessCharEventAsync(charCode).GetAwaiter().GetResult();

        public Task ProcessCharEventAsync(char charCode) => SendCharEventAsync(charCode);

        internal DecodeResult Decode(int virtKey, bool down, uint addKeyData)
        {
            lock (_lock)
            {
                if ((virtKey == VkLWin || virtKey == VkRWin) && _disableWinKeys)
                    return null;
                // A char of the key before comes before the next key goes down, if at all.
                if (down)
                    _dropNextChar = false;
                var symbol = SpecialKeySymbol(virtKey, addKeyData);
                if (IsModifier(virtKey))
                {
                    if (down) _modifiers.Add(virtKey); else _modifiers.Remove(virtKey);
                }
                if (!down)
                {
                    // A key goes up as the keysym it went down as, whatever its key data says now.
                    if (_pressed.TryGetValue(virtKey, out var pressed))
                        symbol = pressed;
                    _pressed.Remove(virtKey);
                    return symbol == 0 ? null : new DecodeResult(new[] { symbol }, false, false);
                }
                if (symbol != 0)
                {
                    // Numpad digits and operators also type a char.
                    if (virtKey >= 0x60 && virtKey <= 0x6F)
                        _dropNextChar = true;
                    _pressed[virtKey] = symbol;
                    return new DecodeResult(new[] { symbol }, false, true);
                }
                symbol = CharKeySymbol(virtKey);
                if (symbol != 0 && !IsControlOrAltHeld())
                    symbol = _noCharsFollowKeys ? TypedCharSymbol(virtKey, addKeyData) : 0;
                if (symbol == 0)
                    return null;
                _pressed[virtKey] = symbol;
                _dropNextChar = true;
                return new DecodeResult(new[] { symbol }, false, true);
            }
        }

        /// <summary>
        /// A typed char, pressed and released: Latin-1 as itself, other chars as 0x01000000 plus
        /// the code point. Control chars come with their keys and are dropped.
        /// </summary>
        internal DecodeResult DecodeChar(char charCode)
        {
            lock (_lock)
            {
                if (_dropNextChar)
                {
                    _dropNextChar = false;
                    return null;
                }
            }
            var symbol = CharSymbol(charCode);
            return symbol == 0 ? null : new DecodeResult(new[] { symbol }, true, true);
        }

        private static uint CharSymbol(char charCode) =>
            charCode < 0x20 || charCode >= 0x7F && charCode < 0xA0 ? 0 : charCode <= 0xFF ? charCode : 0x01000000u + charCode;

        /// <summary>
        /// The keysym of the char a key types with the modifiers as pressed: by the keyboard
        /// layout on Windows, elsewhere as on a US layout.
        /// </summary>
        private uint TypedCharSymbol(int virtKey, uint addKeyData)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var state = new byte[256];
                var typed = new StringBuilder(4);
                // Flag 4 leaves the layout's dead-key state as it is.
                return Win32.GetKeyboardState(state) && Win32.ToUnicode((uint)virtKey, (addKeyData >> 16) & 0xFF, state, typed, typed.Capacity, 4) == 1
                    ? CharSymbol(typed[0])
                    : 0;
            }
            var symbol = CharKeySymbol(virtKey);
            if (!_modifiers.Contains(VkShift) && !_modifiers.Contains(0xA0) && !_modifiers.Contains(0xA1))
                return symbol;
            if (symbol >= 'a' && symbol <= 'z')
                return symbol - 0x20;
            var shifted = "`~1!2@3#4$5%6^7&8*9(0)-_=+[{]}\\|;:'\",<.>/?";
            var index = shifted.IndexOf((char)symbol);
            return index >= 0 && index % 2 == 0 ? shifted[index + 1] : symbol;
        }

        private bool IsControlOrAltHeld()
        {
            var control = _modifiers.Contains(VkControl) || _modifiers.Contains(VkLControl) || _modifiers.Contains(VkRControl);
            var alt = _modifiers.Contains(VkMenu) || _modifiers.Contains(VkLMenu) || _modifiers.Contains(VkRMenu);
            // Ctrl with Alt is AltGr, which types chars.
            return control != alt;
        }

        private static bool IsModifier(int virtKey) =>
            virtKey == VkShift || virtKey == VkControl || virtKey == VkMenu || virtKey >= 0xA0 && virtKey <= 0xA5;

        /// <summary>
        /// The keysym of a key that types no char of its own, or 0.
        /// </summary>
        internal static uint SpecialKeySymbol(int virtKey, uint addKeyData)
        {
            var extended = (addKeyData & ExtendedKey) != 0;
            var scanCode = (addKeyData >> 16) & 0xFF;
            // Without the extended flag, navigation keys come from the numpad with NumLock off.
            var numpad = !extended && scanCode != 0;
            switch (virtKey)
            {
                case 0x08: return 0xFF08; // BackSpace
                case 0x09: return 0xFF09; // Tab
                case 0x0C: return 0xFF9D; // Clear: KP_Begin
                case 0x0D: return extended ? 0xFF8Du : 0xFF0Du; // KP_Enter, Return
                case VkShift: return scanCode == 0x36 ? 0xFFE2u : 0xFFE1u;
                case VkControl: return extended ? 0xFFE4u : 0xFFE3u;
                case VkMenu: return extended ? 0xFFEAu : 0xFFE9u;
                case 0x13: return 0xFF13; // Pause
                case 0x14: return 0xFFE5; // Caps_Lock
                case 0x1B: return 0xFF1B; // Escape
                case 0x21: return numpad ? 0xFF9Au : 0xFF55u; // Page_Up
                case 0x22: return numpad ? 0xFF9Bu : 0xFF56u; // Page_Down
                case 0x23: return numpad ? 0xFF9Cu : 0xFF57u; // End
                case 0x24: return numpad ? 0xFF95u : 0xFF50u; // Home
                case 0x25: return numpad ? 0xFF96u : 0xFF51u; // Left
                case 0x26: return numpad ? 0xFF97u : 0xFF52u; // Up
                case 0x27: return numpad ? 0xFF98u : 0xFF53u; // Right
                case 0x28: return numpad ? 0xFF99u : 0xFF54u; // Down
                case 0x2C: return 0xFF61; // Print
                case 0x2D: return numpad ? 0xFF9Eu : 0xFF63u; // Insert
                case 0x2E: return numpad ? 0xFF9Fu : 0xFFFFu; // Delete
                case VkLWin: return 0xFFEB; // Super_L
                case VkRWin: return 0xFFEC; // Super_R
                case 0x5D: return 0xFF67; // Menu
                case 0x6A: return 0xFFAA; // KP_Multiply
                case 0x6B: return 0xFFAB; // KP_Add
                case 0x6C: return 0xFFAC; // KP_Separator
                case 0x6D: return 0xFFAD; // KP_Subtract
                case 0x6E: return 0xFFAE; // KP_Decimal
                case 0x6F: return 0xFFAF; // KP_Divide
                case 0x90: return 0xFF7F; // Num_Lock
                case 0x91: return 0xFF14; // Scroll_Lock
                case 0xA0: return 0xFFE1; // Shift_L
                case 0xA1: return 0xFFE2; // Shift_R
                case VkLControl: return 0xFFE3;
                case VkRControl: return 0xFFE4;
                case VkLMenu: return 0xFFE9;
                case VkRMenu: return 0xFFEA;
            }
            if (virtKey >= 0x60 && virtKey <= 0x69)
                return 0xFFB0u + (uint)(virtKey - 0x60); // KP_0 .. KP_9
            if (virtKey >= 0x70 && virtKey <= 0x87)
                return 0xFFBEu + (uint)(virtKey - 0x70); // F1 .. F24
            return 0;
        }

        /// <summary>
        /// The keysym of a key that types a char, as on a US layout without Shift, or 0.
        /// </summary>
        internal static uint CharKeySymbol(int virtKey)
        {
            if (virtKey >= 0x41 && virtKey <= 0x5A)
                return (uint)(virtKey + 0x20); // a .. z
            if (virtKey >= 0x30 && virtKey <= 0x39 || virtKey == 0x20)
                return (uint)virtKey;
            var oem = "\xBA;\xBB=\xBC,\xBD-\xBE.\xBF/\xC0`\xDB[\xDC\\\xDD]\xDE'";
            var index = oem.IndexOf((char)virtKey);
            return index >= 0 && index % 2 == 0 ? oem[index + 1] : 0u;
        }

        private Task Send(DecodeResult result)
        {
            if (result == null)
                return Task.CompletedTask;
            if (!result.IsUnicode)
                return SendSymbols(result.IsKeyDown, new List<uint>(result.RfbSymbols).ToArray());
            return SendTyped(result);
        }

        private async Task SendTyped(DecodeResult result)
        {
            foreach (var symbol in result.RfbSymbols)
            {
                await SendSymbols(true, symbol).ConfigureAwait(false);
                await SendSymbols(false, symbol).ConfigureAwait(false);
            }
        }

        private async Task SendSymbols(bool down, params uint[] symbols)
        {
            var sender = _sender;
            if (IsBlocked || sender == null)
                return;
            foreach (var symbol in symbols)
                await sender.SendKeyboardEventAsync(down, symbol).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the keys Windows keeps for itself (the Windows keys, Alt+Tab, Alt+Esc, Ctrl+Esc)
        /// while this process has the keyboard. Windows only.
        /// </summary>
        public void RegisterLLHook()
        {
            if (IsLowLevelHookRegistered)
                return;
            _hookProc = HookProc;
            var hook = Win32.SetWindowsHookEx(Win32.WH_KEYBOARD_LL, _hookProc, Win32.GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
                throw new Win32Exception();
            _hook = hook;
        }

        public void UnregisterLLHook()
        {
            if (!IsLowLevelHookRegistered)
                return;
            if (!Win32.UnhookWindowsHookEx(_hook))
                throw new Win32Exception();
            _hook = IntPtr.Zero;
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, ref KBDLLHOOKSTRUCT lParam)
        {
            var message = (int)wParam;
            var down = message == Win32.WM_KEYDOWN || message == Win32.WM_SYSKEYDOWN;
            var system = lParam.vkCode == VkLWin || lParam.vkCode == VkRWin
                         || (lParam.vkCode == 0x09 || lParam.vkCode == 0x1B) && _modifiers.Count > 0;
            if (nCode >= 0 && system && (down || message == Win32.WM_KEYUP || message == Win32.WM_SYSKEYUP))
            {
                var data = (uint)(lParam.scanCode & 0xFF) << 16 | ((lParam.flags & Win32.LLKHF_EXTENDED) != 0 ? ExtendedKey : 0);
                SendKeyEventAsync(lParam.vkCode, down, data);
                return (IntPtr)1;
            }
            return Win32.CallNextHookEx(_hook, nCode, wParam, ref lParam);
        }

        public void Dispose()
        {
            try
            {
                UnregisterLLHook();
            }
            catch (Exception)
            {
                // The hook goes with the process anyway.
            }
            ResetSender();
        }
    }
}
