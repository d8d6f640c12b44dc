/*
 * Turns a key name or a single character into a Windows virtual-key code. Named keys come from a
 * fixed table, and anything else goes through the current keyboard layout via VkKeyScan. A result
 * of 0 means nothing matched, which callers treat as an invalid key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Keyboard {

    public class VKMAP {
        /// <summary>
        /// Keys are stored upper-case and lookups upper-case the input, so "f5" and "F5" both give
        /// 0x74. Numeric-pad names contain a space, as in "NUM 5".
        /// </summary>
        private static Dictionary<string, int> _keys = new Dictionary<string, int>()
    {
        {"F1", 0x70},
        {"F2", 0x71},
        {"F3", 0x72},
        {"F4", 0x73},
        {"F5", 0x74},
        {"F6", 0x75},
        {"F7", 0x76},
        {"F8", 0x77},
        {"F9", 0x78},
        {"F10", 0x79},
        {"F11", 0x7A},
        {"F12", 0x7B},

        {"BACKSPACE", 0x08},
        {"TAB", 0x09},
        {"ENTER", 0x0D},
        {"CAPSLOCK", 0x14},
        {"NUMLOCK", 0x90},
        {"SCROLL", 0x91},
        {"ESC", 0x1B},
        {"SPACE", 0x20},
        {"PAGEUP", 0x21},
        {"PAGEDOWN", 0x22},
        {"END", 0x23},
        {"HOME", 0x24},
        {"LEFT", 0x25},
        {"UP", 0x26},
        {"RIGHT", 0x27},
        {"DOWN", 0x28},
        {"PRINTSCREEN", 0x2C},
        {"INSERT", 0x2D},
        {"DELETE", 0x2E},
        {"SHIFT", 0x10},
        {"CTRL", 0x11},
        {"ALT", 0x12},
        {"WIN", 0x5B},

        {"NUM 0", 0x60},
        {"NUM 1", 0x61},
        {"NUM 2", 0x62},
        {"NUM 3", 0x63},
        {"NUM 4", 0x64},
        {"NUM 5", 0x65},
        {"NUM 6", 0x66},
        {"NUM 7", 0x67},
        {"NUM 8", 0x68},
        {"NUM 9", 0x69},
        {"MUL", 0x6A},
        {"ADD", 0x6B},
        {"SUB", 0x6D},
        {"DEC", 0x6E},
        {"DIV", 0x6F}
    };

        [DllImport("user32.dll")]
        static extern short VkKeyScan(char ch);

        /// <summary>
        /// A null string throws at ToUpper before any lookup.
        /// </summary>
        public static int StringToCode(string s) {
            if (_keys.ContainsKey(s.ToUpper())) {
                return _keys[s.ToUpper()];
            }
            // A name missing from the table falls through to character lookup.
            char[] cArray = s.ToCharArray();

            // Only the first character of an unknown name is used, so "ab" resolves like "a".
            // Empty input and characters at code 256 or above give 0.
            if (cArray.Length > 0 && cArray[0] > 0 && cArray[0] < 256) {
                // VkKeyScan returns the key code in the low byte and shift state in the high byte,
                // and -1 when no key produces the character; the key code alone is returned, and
                // 0 for no key.
                int code = VkKeyScan(cArray[0]);
                return code == -1 ? 0 : code & 0xFF;
            }

            return 0;
        }
    }

}
