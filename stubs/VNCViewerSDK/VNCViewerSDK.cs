// Stands in for the maker's closed viewer SDK: the entry point and the key lookups the control
// calls, written from its calls. See README.md.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EldaLio.VNCViewerSDK
{
    public static class VNCViewerSDK
    {
        /// <summary>
        /// Keysyms of the keys that are sent on key down rather than as characters.
        /// </summary>
        private static readonly Dictionary<Keys, uint> specialKeys = new Dictionary<Keys, uint>
        {
            { Keys.Back, 0xFF08 }, { Keys.Tab, 0xFF09 }, { Keys.Return, 0xFF0D }, { Keys.Escape, 0xFF1B },
            { Keys.Delete, 0xFFFF }, { Keys.Home, 0xFF50 }, { Keys.Left, 0xFF51 }, { Keys.Up, 0xFF52 },
            { Keys.Right, 0xFF53 }, { Keys.Down, 0xFF54 }, { Keys.Prior, 0xFF55 }, { Keys.Next, 0xFF56 },
            { Keys.End, 0xFF57 }, { Keys.Insert, 0xFF63 }, { Keys.ShiftKey, 0xFFE1 },
            { Keys.ControlKey, 0xFFE3 }, { Keys.Menu, 0xFFE9 }, { Keys.Multiply, 0xFFAA },
            { Keys.Add, 0xFFAB }, { Keys.Subtract, 0xFFAD }, { Keys.Decimal, 0xFFAE }, { Keys.Divide, 0xFFAF },
        };

        /// <summary>
        /// The set-1 (XT) scancode of each USB keyboard usage from 0x04 to 0x65, then of the
        /// modifiers 0xE0 to 0xE7. 0xE0 in the high byte marks an extended scancode; 0xFFFF marks
        /// a key with no scancode.
        /// </summary>
        private static readonly ushort[] xtScancodes =
        {
            // a to z
            0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
            0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C,
            // 1 to 9, 0
            0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B,
            // Enter, Escape, Backspace, Tab, Space, - = [ ] \ # ; ' ` , . /
            0x1C, 0x01, 0x0E, 0x0F, 0x39, 0x0C, 0x0D, 0x1A, 0x1B, 0x2B, 0x2B, 0x27, 0x28, 0x29,
            0x33, 0x34, 0x35,
            // Caps Lock, F1 to F12
            0x3A, 0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x57, 0x58,
            // Print Screen, Scroll Lock, Pause, Insert, Home, Page Up, Delete, End, Page Down,
            // Right, Left, Down, Up, Num Lock
            0xE037, 0x46, 0xFFFF, 0xE052, 0xE047, 0xE049, 0xE053, 0xE04F, 0xE051,
            0xE04D, 0xE04B, 0xE050, 0xE048, 0x45,
            // keypad / * - + Enter 1 to 9, 0 .
            0xE035, 0x37, 0x4A, 0x4E, 0xE01C, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49,
            0x52, 0x53,
            // non-US \, Application
            0x56, 0xE05D,
            // left Control, Shift, Alt, GUI, right Control, Shift, Alt, GUI
            0x1D, 0x2A, 0x38, 0xE05B, 0xE01D, 0x36, 0xE038, 0xE05C,
        };

        /// <summary>
        /// Creates a viewer; <paramref name="shared"/> asks the server to keep other clients
        /// connected.
        /// </summary>
        public static IVNCViewer CreateViewer(bool shared)
        {
            return new VNCViewer(shared);
        }

        /// <summary>
        /// Returns the keysym of a special key, or uint.MaxValue for a key that is sent as a
        /// character.
        /// </summary>
        public static uint SpecialKeyToXKeySymbol(uint windowsKeyCode)
        {
            Keys key = (Keys)windowsKeyCode;
            uint keySymbol;
            if (key >= Keys.F1 && key <= Keys.F12)
            {
                return 0xFFBE + (uint)(key - Keys.F1);
            }
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
            {
                return 0xFFB0 + (uint)(key - Keys.NumPad0);
            }
            return specialKeys.TryGetValue(key, out keySymbol) ? keySymbol : uint.MaxValue;
        }

        /// <summary>
        /// Returns the keysym of a character, or uint.MaxValue for a control character.
        /// </summary>
        public static uint UnicodeToXKeySymbol(char c)
        {
            if (char.IsControl(c))
            {
                return uint.MaxValue;
            }
            return c <= 0xFF ? c : 0x01000000u + c;
        }

        /// <summary>
        /// Returns the USB keyboard usage of the key in a WM_KEYDOWN or WM_KEYUP lParam (scancode
        /// in bits 16-23, extended flag in bit 24), or uint.MaxValue for an unknown key.
        /// </summary>
        public static uint WMKeyToUSBScancode(uint lParam)
        {
            int scancode = (int)((lParam >> 16) & 0xFF) | ((lParam & 0x01000000) != 0 ? 0xE000 : 0);
            int index = Array.IndexOf(xtScancodes, (ushort)scancode);
            if (index < 0)
            {
                return uint.MaxValue;
            }
            return (uint)(index < 98 ? 0x04 + index : 0xE0 + index - 98);
        }

        /// <summary>
        /// Returns the set-1 scancode of a USB keyboard usage, or uint.MaxValue for none.
        /// </summary>
        internal static uint USBScancodeToXT(uint usbScancode)
        {
            int index = usbScancode >= 0xE0 ? (int)usbScancode - 0xE0 + 98
                      : usbScancode <= 0x65 ? (int)usbScancode - 0x04 : -1;
            if (index < 0 || index >= xtScancodes.Length || xtScancodes[index] == 0xFFFF)
            {
                return uint.MaxValue;
            }
            return xtScancodes[index];
        }
    }
}
