/*
 * Declares the COM dispatch interface that KeyboardAuto implements. Each DispId fixes the dispatch
 * number that late-bound callers use to reach a member.
 */
using System.Runtime.InteropServices;
namespace Keyboard
{
    [Guid("946F7E79-BE7C-49B0-B423-1AC3EB6BD26F")]
    public interface KeyboardAuto_Interface
    {
        [DispId(1)]
        string Version();
        

        /// <summary>
        /// The default values here are the ones callers see when binding through this interface,
        /// and they match those on KeyboardAuto.
        /// </summary>
        [DispId(2)]
        void InputText(
            string strElementSelector, 
            string sText,
            bool bEmptyField = false,
            int iDelayBetweenKeys = 10,
            int iTimeOut = 10000,
            string strOption = "");


        [DispId(3)]
        void PressKey(
            string strElementSelector, 
            string sKeyCode,
            int iDelayBetweenKeys = 10,
            int iTimeOut = 10000,
            string strOption = "");

        [DispId(4)]
        void Press(
            string sKeyCode,
            string sAction = "press",
            string sKeyModifiers = "[]",
            string strOption = "");

        [DispId(5)]
        void Input(
            string sText,
            string strOption = "");

        /// <summary>
        /// InputPassword and InputPwd take encoded secret text, not plain text, and resolve it
        /// before typing.
        /// </summary>
        [DispId(6)]
        void InputPassword(
            string sSecText,
            string strOption = "");

        [DispId(7)]
        void InputPwd(
            string strElementSelector, 
            string sSecText,
            bool bEmptyField = false,
            int iDelayBetweenKeys = 10,
            int iTimeOut = 10000,
            string strOption = "");
    }
}
