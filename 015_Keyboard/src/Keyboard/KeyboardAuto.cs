/*
 * Exposes keyboard automation to COM callers. The selector-based methods parse strOption, validate
 * their inputs and locate a UI element through UIRobot before typing or pressing on it. Every
 * failure either returns silently, when the options ask to continue on error, or throws with a
 * localized message. Press, Input and InputPassword skip element lookup and send keystrokes
 * through UIRobot directly. InputPwd resolves secret text first and then hands it to InputText, so
 * it inherits InputText's validation.
 */
using System;
using UIRobotCore;
using System.Runtime.InteropServices;
namespace Keyboard
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients see only the members of KeyboardAuto_Interface,
    /// and the same interface is named as the event source.
    /// </summary>
    [Guid("293A0B2B-5169-4C43-A60E-556176DFE1AB"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(KeyboardAuto_Interface))]
    public class KeyboardAuto : KeyboardAuto_Interface
    {
        /// <summary>
        /// Returns a fixed version string and has no other behavior.
        /// </summary>
        public string Version()
        {
            return "1.1.1.1";
        }

        /// <summary>
        /// Checks run in this order: selector, text, numeric parameters, element lookup, then
        /// typing. The first failing check decides the outcome.
        /// </summary>
        public void InputText(string strElementSelector, string sText, bool bEmptyField = false, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string strOption = "")
        {
            // Here only bContinueOnError and the before and after delays from the parsed options
            // are used, and the delays are only checked for sign.
            OptionalArgs op = new OptionalArgs(strOption);
            // The literal "{}" counts as an empty selector, the same as null or "".
            if (string.IsNullOrEmpty(strElementSelector) || strElementSelector == "{}")
            {
                if (op.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new System.ArgumentException("Exception in Keyboard.InputText," + EltaRen.StringResWapper.TryGetString("Keyboard/StringSelectorEmpty", "Selector empty."));
                }
            }

            if (string.IsNullOrEmpty(sText))
            {
                if (op.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new System.ArgumentException("Exception in Keyboard.InputText," + EltaRen.StringResWapper.TryGetString("Keyboard/StringTextEmpty", "Text empty."));
                }
            }

            // Zero is accepted for every delay and for the timeout; only negative values are
            // rejected.
            if (iDelayBetweenKeys < 0 || op.iDelayBefore < 0 || op.iDelayAfter < 0 || iTimeOut < 0)
            {
                if (op.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new System.ArgumentException("Exception in Keyboard.InputText," + EltaRen.StringResWapper.TryGetString("Keyboard/StringParamsErr", "params error."));
                }
            }

            UIRobot cRobot = new UIRobot();
            // The element is disposed on every exit from this block, including the early return
            // and both throws.
            using (IUIRobotElement element = cRobot.FindElement(strElementSelector, iTimeOut))
            {

                if (element == null)
                {
                    if (op.bContinueOnError)
                    {
                        return;
                    }
                    else
                    {
                        throw new System.Exception("Exception in Keyboard.InputText," + EltaRen.StringResWapper.TryGetString("Keyboard/StringElementNotFound", "Element not found."));
                    }
                }
                else
                {
                    try
                    {
                       // The option string is forwarded unchanged, so the element sees the same
                       // options that were parsed above.
                       element.KeyboardInputText(sText, bEmptyField, iDelayBetweenKeys, iTimeOut, strOption);
                    }
                    catch (Exception e)
                    {
                        if (op.bContinueOnError)
                        {
                            return;
                        }
                        else
                        {
                            // The default prefix ends in a space so the inner message follows it
                            // directly. For example, it gives "...unexpected error Access denied".
                            throw new System.Exception("Exception in Keyboard.InputText," + EltaRen.StringResWapper.TryGetString("Keyboard/StringElementOpExp", "unexpected error ") + e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same checks as InputText, except that the key name replaces the text check
        /// and is resolved before the numeric checks.
        /// </summary>
        public void PressKey(string strElementSelector, string sKeyCode, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string strOption = "")
        {
            OptionalArgs op = new OptionalArgs(strOption);
            if (string.IsNullOrEmpty(strElementSelector) || strElementSelector == "{}")
            {
                if (op.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new System.ArgumentException("Exception in Keyboard.PressKey," + EltaRen.StringResWapper.TryGetString("Keyboard/StringSelectorEmpty", "Selector empty."));
                }
            }

            // Example: "enter" maps to 0x0D from the table, and "a" maps to the low byte of
            // VkKeyScan('a'). Anything unresolvable gives 0.
            int vkey = VKMAP.StringToCode(sKeyCode);
            // Zero is the "no such key" result from StringToCode, so it is rejected before any
            // element search.
            if (vkey == 0)
            {
                if (op.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new System.ArgumentException("Exception in Keyboard.PressKey," + EltaRen.StringResWapper.TryGetString("Keyboard/StringKeyCodeErr", "KeyCode error."));
                }
            }

            if (op.iDelayBefore < 0 || op.iDelayAfter < 0 || iDelayBetweenKeys < 0 || iTimeOut < 0)
            {
                if (op.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new System.ArgumentException("Exception in Keyboard.PressKey," + EltaRen.StringResWapper.TryGetString("Keyboard/StringParamsErr", "params error."));
                }
            }

            UIRobot cRobot = new UIRobot();
            using (IUIRobotElement element = cRobot.FindElement(strElementSelector, iTimeOut))
            {

                if (element == null)
                {
                    if (op.bContinueOnError)
                    {
                        return;
                    }
                    else
                    {
                        throw new System.Exception("Exception in Keyboard.PressKey," + EltaRen.StringResWapper.TryGetString("Keyboard/StringElementNotFound", "Element not found."));
                    }
                }
                else
                {
                    try
                    {
                        element.KeyboardPressKey(vkey, iDelayBetweenKeys, iTimeOut, strOption);
                    }
                    catch (Exception e)
                    {
                        if (op.bContinueOnError)
                        {
                            return;
                        }
                        else
                        {
                            throw new System.Exception("Exception in Keyboard.PressKey," + EltaRen.StringResWapper.TryGetString("Keyboard/StringElementOpExp", "unexpected error ") + e.Message);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Performs no validation and no error handling. An unresolvable key name reaches
        /// KeyboardPress as 0, and exceptions from UIRobot propagate unchanged.
        /// </summary>
        public void Press(string sKeyCode, string sAction = "press", string sKeyModifiers = "[]", string strOption = "")
        {
            int iKeyVal = VKMAP.StringToCode(sKeyCode);
            UIRobot cUIRobot = new UIRobot();
            cUIRobot.KeyboardPress(iKeyVal, sAction, sKeyModifiers, strOption);
        }
        /// <summary>
        /// Types the text without looking up an element and without checking for empty text.
        /// </summary>
        public void Input(string sText, string strOption = "")
        {
            UIRobot cUIRobot = new UIRobot();
            cUIRobot.KeyboardInput(sText, strOption);
        }

        /// <summary>
        /// Resolves the secret with a null selector. Any failure is replaced by a fixed message, so
        /// the underlying exception's details are not passed on.
        /// </summary>
        public void InputPassword(string sSecText, string strOption = "")
        {
            string sText = "";

            try
            {
                UIRobot cUIRobot = new UIRobot();
                sText = cUIRobot.GetStringFromSecText(null, sSecText);
            }
            catch (Exception)
            {
                throw new Exception("Exception in Keyboard.InputPassword,Password check error.");
            }

            // A second UIRobot instance is used for typing, so the resolving instance plays no
            // part in input.
            UIRobot cUIRobotInner = new UIRobot();
            cUIRobotInner.KeyboardInput(sText, strOption);
        }

        /// <summary>
        /// Tries to resolve the secret in the context of the selector first and falls back to a
        /// null selector only when that throws. A failure of the fallback is final.
        /// </summary>
        public void InputPwd(string strElementSelector, string sSecText, bool bEmptyField = false, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string strOption="")
        {
            string sText = "";
            bool bError = false;

            try
            {
                UIRobot cUIRobot = new UIRobot();
                sText = cUIRobot.GetStringFromSecText(strElementSelector, sSecText);
            }
            catch (Exception)
            {
                bError = true;
            }

            if(bError)
            {
                try
                {
                    UIRobot cUIRobot = new UIRobot();
                    sText = cUIRobot.GetStringFromSecText(null, sSecText);
                }
                catch (Exception)
                {
                    throw new Exception("Exception in Keyboard.InputPwd,Password check error.");
                }
            }

            // Passing through InputText means an empty resolved text, a bad selector or negative
            // delays are handled under the same continue-on-error rule.
            InputText(strElementSelector, sText, bEmptyField, iDelayBetweenKeys, iTimeOut, strOption);
        }

    }

}
