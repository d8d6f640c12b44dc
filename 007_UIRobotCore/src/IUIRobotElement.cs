using System;

namespace UIRobotCore
{
    /// <summary>
    /// A found UI element. Callers dispose it (using blocks) when done.
    /// </summary>
    public interface IUIRobotElement : IDisposable
    {
        /// <summary>Window handle of the element (its own, or the nearest valid one), as an int.</summary>
        int GetValidHandle();

        /// <summary>Handle of the element's main (top-level) window, as an int.</summary>
        int GetMainHandle();

        string GetSelector();

        void MouseAction(string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null);

        void MouseHover(int iTimeOut, string option = null);

        void KeyboardInputText(string sText, bool bEmptyField, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null);

        void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null);

        void TextClick(string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null);

        void TextHover(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);

        string TextFind(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);

        bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null);

        string TextGet(int iTimeOut = 30000, string option = null);

        string UiElementGetChildren(string option = null);

        bool UiElementGetCheck(string option = null);

        void UiElementSetCheck(bool bCheck = true, string option = null);

        string UiElementGetSelect(string sMode = "text", string option = null);

        void UiElementSetSelect(string arrItem, string sMode = "text", string option = null);

        string UiElementGetAttribute(string sAttribute, string option = null);

        void UiElementSetAttribute(string sAttribute, string sValue, string option = null);

        string UiElementGetValue(string option = null);

        void UiElementSetValue(string sValue, string option = null);

        string UiElementGetRect(string sRelative = "parent", string option = null);

        void UiElementScreenShot(string sFile, string sMode = "content", string option = null);

        string UiElementDataScrap(string objExtractMetaData, string option = null);

        string UiElementGetAncestor(int upLevels, string option = null);
    }
}
