/*
 * Exposes text automation on screen elements to COM clients. Each public method parses its option
 * string into OptionalArgs and validates the selector, the text where there is one, and the
 * numeric arguments. It then looks up the element with UIRobot.FindElement and passes the call on
 * to that element's matching text operation, disposing the element afterwards. When
 * opt.bContinueOnError is set, a failed check returns a neutral value instead of throwing:
 * nothing, "{}", false or "". Error messages join a fixed method prefix with text from
 * StringResWapper, which falls back to the given English default.
 */
using System;
using UIRobotCore;
using EltaRen;

namespace Text
{
    /// <summary>
    /// ClassInterfaceType.None generates no class interface of its own, so COM clients reach these
    /// members through TextAuto_Interface and its DispIds.
    /// </summary>
    [System.Runtime.InteropServices.Guid("8EA2CC2D-7D37-4D78-A856-FBCBF83E015E")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(TextAuto_Interface))]
    public class TextAuto : TextAuto_Interface
    {
        public string Version()
        {
            // A fixed literal, not read from the assembly.
            return "1.1.1.1";
        }

        /// <summary>
        /// Checks run in a fixed order: selector, then text, then numbers, then element lookup, and
        /// the first failure decides the outcome. For example, with continue-on-error set and sText
        /// empty, the method returns before any element is searched.
        /// </summary>
        public void Click(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);
            // The literal "{}" is rejected just like a null or empty selector.
            if (strElementSelector == null || strElementSelector.Length == 0 || strElementSelector == "{}")
            {
                if (opt.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Click," + StringResWapper.TryGetString(@"Text/StringSelectorEmpty", "Selector empty."));
                }
            }
            if (sText == null || sText.Length == 0)
            {
                if (opt.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Click," + StringResWapper.TryGetString(@"Text/StringTextEmpty", "Text empty."));
                }
            }
            // Only negative values fail here, so iOccurrence 0 and iTimeOut 0 pass on to the
            // element. The delays are read from the parsed option, but they are not used anywhere
            // in this method.
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut < 0)
            {
                if (opt.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Click," + StringResWapper.TryGetString(@"Text/StringParamsErr", "params error."));
                }
            }
            // The using block disposes the element whether the text action returns or throws. The
            // same iTimeOut is given to the lookup here and again to the text action.
            using (IUIRobotElement element = new UIRobot().FindElement(strElementSelector, iTimeOut))
            {
                if (element == null)
                {
                    if (opt.bContinueOnError)
                    {
                        return;
                    }
                    else
                    {
                        throw new Exception("Exception in Text.Click," + StringResWapper.TryGetString(@"Text/StringElementNotFound", "Element not found."));
                    }
                }
                // The raw option string is forwarded, not the parsed opt, so the element gets
                // every setting the caller supplied.
                element.TextClick(sText, sRule, iOccurrence, sButton, sType, iTimeOut, option);
            }
        }
        /// <summary>
        /// Validation and lookup match Click step for step. Only the button and click type are
        /// absent, and the call goes to TextHover.
        /// </summary>
        public void Hover(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);
            if (strElementSelector == null || strElementSelector.Length == 0 || strElementSelector == "{}")
            {
                if (opt.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Hover," + StringResWapper.TryGetString(@"Text/StringSelectorEmpty", "Selector empty."));
                }
            }
            if (sText == null || sText.Length == 0)
            {
                if (opt.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Hover," + StringResWapper.TryGetString(@"Text/StringTextEmpty", "Text empty."));
                }
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut < 0)
            {
                if (opt.bContinueOnError)
                {
                    return;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Hover," + StringResWapper.TryGetString(@"Text/StringParamsErr", "params error."));
                }
            }
            using (IUIRobotElement element = new UIRobot().FindElement(strElementSelector, iTimeOut))
            {
                if (element == null)
                {
                    if (opt.bContinueOnError)
                    {
                        return;
                    }
                    else
                    {
                        throw new Exception("Exception in Text.Hover," + StringResWapper.TryGetString(@"Text/StringElementNotFound", "Element not found."));
                    }
                }
                element.TextHover(sText, sRule, iOccurrence, iTimeOut, option);
            }
        }
        /// <summary>
        /// On a continue-on-error failure the result is the string "{}". On success it is whatever
        /// TextFind returns, typed as object.
        /// </summary>
        public object Find(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);
            if (strElementSelector == null || strElementSelector.Length == 0 || strElementSelector == "{}")
            {
                if (opt.bContinueOnError)
                {
                    return "{}";
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Find," + StringResWapper.TryGetString(@"Text/StringSelectorEmpty", "Selector empty."));
                }
            }
            if (sText == null || sText.Length == 0)
            {
                if (opt.bContinueOnError)
                {
                    return "{}";
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Find," + StringResWapper.TryGetString(@"Text/StringTextEmpty", "Text empty."));
                }
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut < 0)
            {
                if (opt.bContinueOnError)
                {
                    return "{}";
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Find," + StringResWapper.TryGetString(@"Text/StringParamsErr", "params error."));
                }
            }
            using (IUIRobotElement element = new UIRobot().FindElement(strElementSelector, iTimeOut))
            {
                if (element == null)
                {
                    if (opt.bContinueOnError)
                    {
                        return "{}";
                    }
                    else
                    {
                        throw new Exception("Exception in Text.Find," + StringResWapper.TryGetString(@"Text/StringElementNotFound", "Element not found."));
                    }
                }
                return element.TextFind(sText, sRule, iOccurrence, iTimeOut, option);
            }

        }
        /// <summary>
        /// Unlike the other methods, a missing element yields false even without continue-on-error,
        /// so only invalid arguments throw here. The messages use the prefix "Text.Exist".
        /// </summary>
        public bool Exists(string strElementSelector, string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            var opt = new OptionalArgs(option);
            if (strElementSelector == null || strElementSelector.Length == 0 || strElementSelector == "{}")
            {
                if (opt.bContinueOnError)
                {
                    return false;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Exist," + StringResWapper.TryGetString(@"Text/StringSelectorEmpty", "Selector empty."));
                }
            }
            if (sText == null || sText.Length == 0)
            {
                if (opt.bContinueOnError)
                {
                    return false;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Exist," + StringResWapper.TryGetString(@"Text/StringTextEmpty", "Text empty."));
                }
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iOccurrence < 0 || iTimeOut < 0)
            {
                if (opt.bContinueOnError)
                {
                    return false;
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Exist," + StringResWapper.TryGetString(@"Text/StringParamsErr", "params error."));
                }
            }
            using (IUIRobotElement element = new UIRobot().FindElement(strElementSelector, iTimeOut))
            {
                if (element == null)
                {
                    // Returns false whatever bContinueOnError holds.
                    return false;
                }
                return element.TextExists(sText, sRule, iOccurrence, iTimeOut, option);
            }

        }
        /// <summary>
        /// Takes no text argument, so it skips the text check. Its option defaults to "" rather
        /// than null, and it checks only the delays and the timeout for negatives.
        /// </summary>
        public string Get(string strElementSelector, int iTimeOut = 30000, string strOption = "")
        {
            var opt = new OptionalArgs(strOption);
            if (strElementSelector == null || strElementSelector.Length == 0 || strElementSelector == "{}")
            {
                if (opt.bContinueOnError)
                {
                    return "";
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Get," + StringResWapper.TryGetString(@"Text/StringSelectorEmpty", "Selector empty."));
                }
            }
            if (opt.iDelayBefore < 0 || opt.iDelayAfter < 0 || iTimeOut < 0)
            {
                if (opt.bContinueOnError)
                {
                    return "";
                }
                else
                {
                    throw new ArgumentException("Exception in Text.Get," + StringResWapper.TryGetString(@"Text/StringParamsErr", "params error."));
                }
            }
            using (IUIRobotElement element = new UIRobot().FindElement(strElementSelector, iTimeOut))
            {
                if (element == null)
                {
                    if (opt.bContinueOnError)
                    {
                        return "";
                    }
                    else
                    {
                        throw new Exception("Exception in Text.Get," + StringResWapper.TryGetString(@"Text/StringElementNotFound", "Element not found."));
                    }
                }
                // strOption goes to TextGet unchanged.
                return element.TextGet(iTimeOut, strOption);
            }
        }
    }
}
