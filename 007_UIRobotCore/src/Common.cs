using System;
using System.Security.Cryptography;
using System.Text;

namespace UIRobotCore
{
    /// <summary>
    /// Shared constants, enums and helpers used across UIRobotCore and the plug-ins that use it.
    /// </summary>
    public static class Common
    {
        // Default domain used to derive the key for secret texts. It must match the domain that
        // ServerPlugins.WSEncryptor and UIRobot.GetStringFromSecText use.
        private const string DefaultDomain = "awesome";

        #region Virtual-key codes (Win32)

        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_CAPITAL = 0x14;
        public const int VK_LWIN = 0x5B;
        // The modifier "Win" is sent as the left Windows key.
        public const int VK_WIN = VK_LWIN;

        #endregion

        #region Enums

        /// <summary>
        /// Where the click point lies in an element's rectangle. Center is 0 so that it is the
        /// default; OptionalArgs also casts integer option values directly to this enum.
        /// </summary>
        public enum MouseCursorPosition
        {
            Center = 0,
            TopLeft = 1,
            TopRight = 2,
            BottomLeft = 3,
            BottomRight = 4
        }

        /// <summary>
        /// Input mode chosen by the option "sSimulate": "uia" gives UIA, "message" gives Message,
        /// anything else gives Simulate (see OptionalArgs.sSimulate).
        /// </summary>
        public enum SimulateModel
        {
            Simulate = 0,
            Message = 1,
            UIA = 2
        }

        /// <summary>
        /// Mouse button, parsed case-sensitively from "left", "right" or "middle". left is 0, so a
        /// failed parse gives left.
        /// </summary>
        public enum MouseButtonType
        {
            left = 0,
            right = 1,
            middle = 2
        }

        /// <summary>
        /// Mouse action, parsed case-sensitively from "click", "dbclick", "down" or "up". click is
        /// 0, so a failed parse gives click.
        /// </summary>
        public enum MouseActionType
        {
            click = 0,
            dbclick = 1,
            down = 2,
            up = 3
        }

        /// <summary>
        /// Text matching rule, parsed from sRule. instr (contains) is 0, so a failed parse gives
        /// instr.
        /// </summary>
        public enum TextMatchRule
        {
            instr = 0,
            equal = 1,
            regex = 2
        }

        /// <summary>
        /// Selection mode passed to the module as its integer value. TEXT_MODEL is 0, so a failed
        /// parse (including the default "text", which does not match case-sensitively) gives
        /// TEXT_MODEL.
        /// </summary>
        public enum SelectionModel
        {
            TEXT_MODEL = 0,
            VALUE_MODEL = 1,
            INDEX_MODEL = 2
        }

        #endregion

        #region Keys

        /// <summary>
        /// True for the virtual keys whose keyboard messages carry the extended-key flag
        /// (bit 24 of lParam).
        /// </summary>
        public static bool IsVkExtended(int vk)
        {
            switch (vk)
            {
                case 0x03: // VK_CANCEL (Break)
                case 0x21: // VK_PRIOR (Page Up)
                case 0x22: // VK_NEXT (Page Down)
                case 0x23: // VK_END
                case 0x24: // VK_HOME
                case 0x25: // VK_LEFT
                case 0x26: // VK_UP
                case 0x27: // VK_RIGHT
                case 0x28: // VK_DOWN
                case 0x2C: // VK_SNAPSHOT (Print Screen)
                case 0x2D: // VK_INSERT
                case 0x2E: // VK_DELETE
                case VK_LWIN:
                case 0x5C: // VK_RWIN
                case 0x5D: // VK_APPS
                case 0x6F: // VK_DIVIDE (keypad /)
                case 0x90: // VK_NUMLOCK
                case 0xA3: // VK_RCONTROL
                case 0xA5: // VK_RMENU (right Alt)
                    return true;
                default:
                    return false;
            }
        }

        #endregion

        #region Secret text

        /// <summary>
        /// Decrypts a secret text made by the encryptor with the default domain key: the text is
        /// Base64 of the AES (Rijndael, 128-bit block) ECB / PKCS7 encryption of the UTF-8 bytes,
        /// with the key "awesome_robot" in UTF-8, zero-padded to 24 bytes. A null or empty input is
        /// returned unchanged. Invalid input throws, as UIRobot.GetStringFromSecText does.
        /// </summary>
        public static string Decode(string sSecText)
        {
            if (string.IsNullOrEmpty(sSecText))
                return sSecText;

            byte[] encData = Convert.FromBase64String(sSecText);
            using (RijndaelManaged rijn = DefaultCipher())
            using (ICryptoTransform decryptor = rijn.CreateDecryptor())
            {
                byte[] decData = decryptor.TransformFinalBlock(encData, 0, encData.Length);
                return Encoding.UTF8.GetString(decData);
            }
        }

        /// <summary>The inverse of Decode: how selectors carry names and ids.</summary>
        public static string Encode(string sText)
        {
            if (string.IsNullOrEmpty(sText))
                return sText;

            byte[] data = Encoding.UTF8.GetBytes(sText);
            using (RijndaelManaged rijn = DefaultCipher())
            using (ICryptoTransform encryptor = rijn.CreateEncryptor())
            {
                byte[] encData = encryptor.TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(encData);
            }
        }

        /// <summary>The primary screen's size in pixels.</summary>
        public static User32.SIZE ScreenSize => new User32.SIZE
        {
            cx = User32.GetSystemMetrics(User32.SM_CXSCREEN),
            cy = User32.GetSystemMetrics(User32.SM_CYSCREEN)
        };

        /// <summary>The image format a file name's extension asks for; PNG when it names none known.</summary>
        public static System.Drawing.Imaging.ImageFormat GuessImageFormat(string fileName)
        {
            switch (System.IO.Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return System.Drawing.Imaging.ImageFormat.Jpeg;
                case ".bmp": return System.Drawing.Imaging.ImageFormat.Bmp;
                case ".gif": return System.Drawing.Imaging.ImageFormat.Gif;
                default: return System.Drawing.Imaging.ImageFormat.Png;
            }
        }

        /// <summary>AES (Rijndael, 128-bit block) ECB / PKCS7 with the default domain key: what Decode and Encode share.</summary>
        private static RijndaelManaged DefaultCipher() => new RijndaelManaged
        {
            Mode = CipherMode.ECB,
            Padding = PaddingMode.PKCS7,
            Key = DefaultKey()
        };

        private static byte[] DefaultKey()
        {
            byte[] key = new byte[24];
            StringBuilder sb = new StringBuilder(DefaultDomain);
            sb.Append("_robot");
            Encoding.UTF8.GetBytes(sb.ToString()).CopyTo(key, 0);
            return key;
        }

        #endregion
    }
}
