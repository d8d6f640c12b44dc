/*
 * Declares a COM interface, identified by its Guid, for UI element actions: scoping, clicking,
 * reading, typing, hovering and an existence check. Fixed DispIds serve late-bound callers. Most
 * calls take a context, a selector, a timeout defaulting to 10000 and an option string.
 */
using System;
using System.Runtime.InteropServices;

namespace UiDetection
{
    [Guid("0269917D-BBA3-4135-A1C9-9E9E3098F648")]
    public interface UiDetection_Interface
    {
        [DispId(1)]
        string Version();

        [DispId(2)]
        void Scope(string sContext, string sContext1, string sTargetSelector, string sTargetRect, int iTimeOut = 10000, string sOption = "");

        [DispId(3)]
        void Click(string sContext, string sElementSelector, string sButton = "left", string sType = "click", int iTimeOut = 10000, string sOption = "");

        [DispId(4)]
        string Get(string sContext, string sElementSelector, string sType = "OCR", int iTimeOut = 10000, string sOption = "");

        [DispId(5)]
        void InputText(string sContext, string sElementSelector, string sText, bool bEmptyField = false, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string sOption = "");

        [DispId(6)]
        void Hover(string sContext, string sElementSelector, int iTimeOut = 10000, string sOption = "");

        /// <summary>
        /// Unlike the action methods, Exists takes no timeout.
        /// </summary>
        [DispId(7)]
        bool Exists(string sContext, string sElementSelector, string sOption = "");
    }
}
