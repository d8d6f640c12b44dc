/*
 * Exposes UI element operations through the UiElementAuto_Interface it implements; each operation
 * validates its arguments, locates the element through UIRobot and forwards the call. Each method
 * that reaches the UI first parses option into OptionalArgs. An empty selector, the literal "{}",
 * or a negative iDelayBefore or iDelayAfter is rejected before any search. When bContinueOnError
 * is set, failures return a neutral value of the method's shape ("[]", "{}", "", false or nothing)
 * instead of throwing. Error messages join a fixed method prefix with localized text from
 * StringResWapper, which has English fallbacks. Most methods search with FindElement and dispose
 * the found element when done.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using UIRobotCore;
using EltaRen;

namespace UiElement
{
    /// <summary>
    /// UiElement API接口。
    /// </summary>
    [Guid("B06A1E9E-735B-4F72-B65B-A110A3563F48")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(UiElementAuto_Interface))]
    public class UiElementAuto : UiElementAuto_Interface
    {
        #region interface of UiElement
        /// <summary>
        /// 获取插件版本号。
        /// </summary>
        /// <returns>版本号</returns>
        public string Version()
        {
            // A fixed string returned to callers; nothing is read from the assembly or a file.
            return "1.1.1.1";
        }

        /// <summary>
        /// 已废弃（UiElement.Find已升级为UiExplorer.Dump，不建议再使用本接口了）。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。</param>
        /// <param name="option">可选项。</param>
        /// <returns>始终返回空的JSON对象。</returns>
        public object Find(string strElementSelector, string option = null)
        {
            // Kept for the dispatch contract: the arguments are ignored, and JSON text rather than
            // a parsed object is returned.
            return "{}";
        }

        /// <summary>
        /// 已废弃，不再查找界面元素。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。</param>
        /// <param name="option">可选项。</param>
        /// <returns>始终返回空的JSON数组。</returns>
        public object FindAll(string strElementSelector, string option = null)
        {
            // Same as Find: the arguments are ignored, and an empty JSON array is returned as
            // text.
            return "[]";
        }

        /// <summary>
        /// 判断指定的界面元素是否存在。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="option">可选项。</param>
        /// <returns>true表示存在，false表示不存在。</returns>
        public bool Exists(string strElementSelector, string option = null)
        {
            // Parsed first because its bContinueOnError decides, on every failure below, whether
            // the call returns false or throws.
            var optArgs = new OptionalArgs(option);
            // The literal "{}" is an empty JSON selector and counts as missing. The comparison is
            // exact, so "{ }" with a space passes on to the search.
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return false;
                }
                throw new ArgumentException("Exception in UiElement.Exists," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            // Only the sign of the delays is checked. This class never uses the delay values
            // itself; the raw option string is what gets passed on.
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return false;
                }
                throw new ArgumentException("Exception in UiElement.Exists," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }
            // Unlike the methods that call FindElement, this passes the selector and raw option
            // straight to UIRobot and returns its answer as is. There is no try here, so a failure
            // inside the check propagates even when bContinueOnError is set.
            UIRobot robot = new UIRobot();
            return robot.UiElementExists(strElementSelector, option);
        }

        /// <summary>
        /// 获取指定的界面元素的子元素。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="option">可选项。</param>
        /// <returns>子元素的数组，各成员为元素JSON数据。</returns>
        public object GetChildren(string strElementSelector, string option = null)
        {
            // Validation throws ArgumentException, while a search or operation failure further
            // down throws plain Exception. This lets callers tell bad input from a runtime
            // failure.
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    // Each failure here yields "[]", an empty JSON array in text, which has the
                    // same shape as a successful result.
                    return "[]";
                }
                throw new ArgumentException("Exception in UiElement.GetChildren," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return "[]";
                }
                throw new ArgumentException("Exception in UiElement.GetChildren," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            // Every element method in this class passes the same fixed 10000 as FindElement's
            // second argument. The using block disposes the element on every exit, including the
            // early returns and throws inside it.
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                // A null element means the search found no match. It is treated like any other
                // failure, softened only by bContinueOnError.
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "[]";
                    }
                    throw new Exception("Exception in UiElement.GetChildren," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                // Not wrapped in try, so an error while reading the children propagates unchanged
                // even with bContinueOnError set, unlike GetCheck and the methods after it.
                return element.UiElementGetChildren(option);
            }
        }

        /// <summary>
        /// 获取指定的界面元素的选中状态，常规使用在复选框（CheckBox）控件。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="option">可选项。</param>
        /// <returns>true表示选中，false表示未选中。</returns>
        public bool GetCheck(string strElementSelector, string option = null)
        {
            // Validation runs in the same order as in Exists: the selector, then the delays, each
            // failing to false under bContinueOnError.
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return false;
                }
                throw new ArgumentException("Exception in UiElement.GetCheck," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return false;
                }
                throw new ArgumentException("Exception in UiElement.GetCheck," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return false;
                    }
                    throw new Exception("Exception in UiElement.GetCheck," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                // The try turns a failed read into false when bContinueOnError is set, which
                // callers then can't tell apart from an unchecked box.
                try
                {
                    return element.UiElementGetCheck(option);
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return false;
                    }
                    // The inner message follows the localized text directly. For example, the
                    // fallback "unexpected error " plus an inner message "X" gives "Exception in
                    // UiElement.GetCheck,unexpected error X".
                    throw new Exception("Exception in UiElement.GetCheck," + StringResWapper.TryGetString("UiElement/StringGetCheckExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 设置指定的界面元素的选中状态，常规使用在复选框（CheckBox）控件。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="bCheck">采用true或false。</param>
        /// <param name="option">可选项。</param>
        public void SetCheck(string strElementSelector, bool bCheck = true, string option = null)
        {
            // In this void method bContinueOnError turns every failure into a plain return, so a
            // caller can't detect that nothing was set.
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetCheck," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetCheck," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetCheck," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // bCheck defaults to true, so a call that omits it requests the checked state.
                    element.UiElementSetCheck(bCheck, option);
                    return;
                }
                catch (Exception ex)
                {
                    // The localized key for this unexpected-error case differs per method. The
                    // empty-selector, params and not-found keys are shared by all methods.
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetCheck," + StringResWapper.TryGetString("UiElement/StringSetCheckExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 获取组合框的列表元素。如果选中文本是对象成员，则返回选中项的文本对象，否则为空字符串。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="sMode">value（对象映射的值）或者text（对象映射的显示文本）</param>
        /// <param name="option">可选项。</param>
        /// <returns>列表元素的数组，列表项为对象映射的值或者其文本显示。</returns>
        public object GetSelect(string strElementSelector, string sMode = "text", string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    // Every failure path of GetSelect returns an empty string, while a success
                    // returns whatever UiElementGetSelect produces.
                    return "";
                }
                throw new ArgumentException("Exception in UiElement.GetSelect," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return "";
                }
                throw new ArgumentException("Exception in UiElement.GetSelect," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            // A new UIRobot is created on each call; the class has no fields, so nothing is kept
            // between calls.
            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "";
                    }
                    throw new Exception("Exception in UiElement.GetSelect," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // sMode, "text" by default, is forwarded unchecked; UiElementGetSelect decides
                    // which modes are valid.
                    return element.UiElementGetSelect(sMode, option);
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "";
                    }
                    throw new Exception("Exception in UiElement.GetSelect," + StringResWapper.TryGetString("UiElement/StringGetSelectExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 设置组合框的列表元素选择指定列表项。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="arrItem">列表项匹配文本。</param>
        /// <param name="sMode">value（对象映射的值）或者text（对象映射的显示文本）</param>
        /// <param name="option">可选项。</param>
        public void SetSelect(string strElementSelector, string arrItem, string sMode = "text", string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetSelect," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            // Checked before the delays, so when the item is empty and a delay is negative, the
            // item error is the one reported.
            if (string.IsNullOrEmpty(arrItem))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetSelect," + StringResWapper.TryGetString("UiElement/StringItemsEmpty", "arrItem empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetSelect," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetSelect," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // arrItem and sMode go through as given; matching them against the list
                    // happens inside UiElementSetSelect.
                    element.UiElementSetSelect(arrItem, sMode, option);
                    return;
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetSelect," + StringResWapper.TryGetString("UiElement/StringSetSelectExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 获取指定属性的值。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="sAttribute">要获取的属性名称。比如："text"、"name"、"role"等。更多属性名参考section高级模式的选择器配置属性名。</param>
        /// <param name="option">可选项。</param>
        /// <returns>返回属性的值，有可能为空。</returns>
        public string GetAttribute(string strElementSelector, string sAttribute, string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return "";
                }
                throw new ArgumentException("Exception in UiElement.GetAttribute," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            // An empty attribute name is rejected before the search, so the element lookup is
            // skipped entirely.
            if (string.IsNullOrEmpty(sAttribute))
            {
                if (optArgs.bContinueOnError)
                {
                    return "";
                }
                throw new ArgumentException("Exception in UiElement.GetAttribute," + StringResWapper.TryGetString("UiElement/StringAttrNameEmpty", "sAttribute empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return "";
                }
                throw new ArgumentException("Exception in UiElement.GetAttribute," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "";
                    }
                    throw new Exception("Exception in UiElement.GetAttribute," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }

                // null is the shared failure marker: it stays null both when the read throws and
                // when the attribute does not exist.
                string sRet = null;
                try
                {
                    sRet = element.UiElementGetAttribute(sAttribute, option);
                }
                catch (Exception)
                {
                    // The exception is discarded along with its message, so a failed read and a
                    // missing attribute end in the same error below.
                    sRet = null;
                }
                // An empty string is a valid value and is returned as is; only null counts as
                // missing.
                if (sRet == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "";
                    }
                    throw new Exception("Exception in UiElement.GetAttribute," + StringResWapper.TryGetString("UiElement/StringAttrNotExist", "Attribute not exist."));
                }
                return sRet;
            }
        }

        /// <summary>
        /// 设置指定的界面元素的属性值。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="sAttribute">要设置的属性名称。比如："text"、"name"、"role"等。更多属性名参考section高级模式的选择器配置属性名。</param>
        /// <param name="sValue">要设置的属性值。</param>
        /// <param name="option">可选项。</param>
        public void SetAttribute(string strElementSelector, string sAttribute, string sValue, string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetAttribute," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            // Only the name is checked; sValue may be null or empty and is forwarded unchanged.
            if (string.IsNullOrEmpty(sAttribute))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetAttribute," + StringResWapper.TryGetString("UiElement/StringAttrNameEmpty", "sAttribute empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetAttribute," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetAttribute," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // Any failure while setting becomes an Exception that carries the inner
                    // message, or a silent return when bContinueOnError is set.
                    element.UiElementSetAttribute(sAttribute, sValue, option);
                    return;
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetAttribute," + StringResWapper.TryGetString("UiElement/StringSetAttrExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 获取元素的值（常规使用主要是编辑框EditBox）。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="option">可选项。</param>
        /// <returns>元素的值。</returns>
        public string GetValue(string strElementSelector, string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return "";
                }
                throw new ArgumentException("Exception in UiElement.GetValue," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }

            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return "";
                }
                throw new ArgumentException("Exception in UiElement.GetValue," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "";
                    }
                    throw new Exception("Exception in UiElement.GetValue," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // The value is returned exactly as UiElementGetValue gives it. An empty string
                    // here looks the same as the bContinueOnError failure result.
                    return element.UiElementGetValue(option);
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "";
                    }
                    throw new Exception("Exception in UiElement.GetValue," + StringResWapper.TryGetString("UiElement/StringGetValExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 设置界面元素值（常规使用主要是编辑框EditBox）。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="sValue">要设置的界面元素的值。</param>
        /// <param name="option">可选项。</param>
        public void SetValue(string strElementSelector, string sValue, string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetValue," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.SetValue," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetValue," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // sValue is not validated here; null or empty values reach UiElementSetValue
                    // unchanged.
                    element.UiElementSetValue(sValue, option);
                    return;
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.SetValue," + StringResWapper.TryGetString("UiElement/StringSetValExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 获取界面元素的位置坐标组合。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="sRelative">坐标类型，相对坐标为父窗口，绝对坐标为屏幕。默认值为parent。取值为screen,parent。</param>
        /// <param name="option">可选项。</param>
        /// <returns>返回界面元素区域。</returns>
        public object GetRect(string strElementSelector, string sRelative = "parent", string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    // Failures yield "{}", an empty JSON object in text.
                    return "{}";
                }
                throw new ArgumentException("Exception in UiElement.GetRect," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return "{}";
                }
                throw new ArgumentException("Exception in UiElement.GetRect," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "{}";
                    }
                    throw new Exception("Exception in UiElement.GetRect," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // sRelative, "parent" by default, is forwarded unchecked; the doc comment
                    // lists screen and parent as its values.
                    return element.UiElementGetRect(sRelative, option);
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "{}";
                    }
                    throw new Exception("Exception in UiElement.GetRect," + StringResWapper.TryGetString("UiElement/StringGetRectExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 对界面元素区域截屏并保存。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="sFile">保存的图片文件路径。</param>
        /// <param name="sMode">截图的范围模式，默认值为content。取值为window, content。</param>
        /// <param name="option">可选项。</param>
        public void ScreenShot(string strElementSelector, string sFile, string sMode = "content", string option = null)
        {
            // ScreenShot checks four things before searching, in this order: the selector, the
            // delays, an empty path, and the path's characters.
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.ScreenShot," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.ScreenShot," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }
            // Checked after the delays, so when both are invalid the params error is the one
            // reported.
            if (string.IsNullOrEmpty(sFile))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.ScreenShot," + StringResWapper.TryGetString("UiElement/StringImagePathErr", "sFile empty."));
            }
            // 路径中不能含指定的特殊字符
            Regex re = new Regex(@"^([a-zA-Z]:\\)?[^\/\:\*\?\""\<\>\|\,]*$");
            // The pattern allows an optional drive prefix such as C:\ and then bans / : * ? " < >
            // | and comma. "C:\img\a.png" and "img\a.png" match, while "C:/img/a.png" fails at the
            // colon after C and "a,b.png" fails at the comma.
            var match = re.Match(sFile);
            if (!match.Success)
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                // Uses the same resource key as the empty-path check, so when the resource exists
                // both cases show the same text; only the fallbacks differ.
                throw new ArgumentException("Exception in UiElement.ScreenShot," + StringResWapper.TryGetString("UiElement/StringImagePathErr", "File path error."));
            }
            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.ScreenShot," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // sMode ("content" by default) and the path are forwarded as given. The path
                    // has only been checked for banned characters, not for an existing folder.
                    element.UiElementScreenShot(sFile, sMode, option);
                    return;
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return;
                    }
                    throw new Exception("Exception in UiElement.ScreenShot," + StringResWapper.TryGetString("UiElement/StringImageSaveExp", "unexpected error ") + ex.Message);
                }
            }
        }

        /// <summary>
        /// 刮取指定界面元素的数据。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="objExtractMetaData">界面元素刮取定义。</param>
        /// <param name="option">可选项。</param>
        /// <returns>界面元素刮取结果。</returns>
        public object DataScrap(string strElementSelector, string objExtractMetaData, string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return "[]";
                }
                throw new ArgumentException("Exception in UiElement.DataScrap," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return "[]";
                }
                throw new ArgumentException("Exception in UiElement.DataScrap," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            // No element is searched here: UIRobot takes the selector and objExtractMetaData
            // directly, and the try also covers constructing the robot.
            try
            {
                UIRobot robot = new UIRobot();
                return robot.UiElementDataScrap(strElementSelector, objExtractMetaData, option);
            }
            catch (Exception ex)
            {
                // With bContinueOnError set, the exception is dropped and control falls through to
                // the final "[]".
                if (!optArgs.bContinueOnError)
                {
                    throw new Exception("Exception in UiElement.DataScrap," + StringResWapper.TryGetString("UiElement/StringDataScrapExp", "unexpected error ") + ex.Message);
                }
            }
            // Reached only after a swallowed exception, since a successful call returns from
            // inside the try.
            return "[]";
        }


        /// <summary>
        /// 等待指定状态的界面元素；
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="sMode">等待条件说明，可以为：show，hide，enable，disable等。默认值：show。取值为show，hide，enable，disable。</param>
        /// <param name="timeOut">界面元素界面元素到达条件超时时间。默认1秒。</param>
        /// <param name="option">可选项。</param>
        public void Wait(string strElementSelector, string sMode = "show", int timeOut = 1000, string option = null)
        {
            // Unlike the methods that search with FindElement's fixed 10000, Wait passes the
            // caller's timeOut (default 1000) to UIRobot.
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.Wait," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            // Only Wait has its own timeout argument. A negative timeOut is a parameter error,
            // while 0 passes.
            if ((timeOut < 0) || (optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return;
                }
                throw new ArgumentException("Exception in UiElement.Wait," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }

            try
            {
                UIRobot robot = new UIRobot();
                // Nothing is returned; finishing without an exception is the only success signal.
                robot.UiElementWait(strElementSelector, sMode, timeOut, option);
            }
            catch (Exception)
            {
                // Every exception from the wait is reported as a timeout, whatever its cause, and
                // the original message is dropped.
                if (!optArgs.bContinueOnError)
                {
                    throw new Exception("Exception in UiElement.Wait," + StringResWapper.TryGetString("UiElement/StringWaitTimeout", "Wait timeout"));
                }
            }
        }

        /// <summary>
        /// 获取指定界面元素的某个层次的父界面元素。
        /// </summary>
        /// <param name="strElementSelector">界面元素选择器，可以是section格式，也可以是JSON格式。只取找到的第一个元素。</param>
        /// <param name="upLevels">界面元素层级0表示自己，1表示一级父界面元素。正数是指向根界面元素，负数指向目标界面元素。</param>
        /// <param name="option">可选项。</param>
        /// <returns>父界面元素。返回JSON格式。</returns>
        public object GetAncestor(string strElementSelector, int upLevels, string option = null)
        {
            var optArgs = new OptionalArgs(option);
            if (string.IsNullOrEmpty(strElementSelector) || (strElementSelector == "{}"))
            {
                if (optArgs.bContinueOnError)
                {
                    return "{}";
                }
                throw new ArgumentException("Exception in UiElement.GetAncestor," + StringResWapper.TryGetString("UiElement/StringSelectorEmpty", "Selector empty."));
            }
            if ((optArgs.iDelayBefore < 0) || (optArgs.iDelayAfter < 0))
            {
                if (optArgs.bContinueOnError)
                {
                    return "{}";
                }
                throw new ArgumentException("Exception in UiElement.GetAncestor," + StringResWapper.TryGetString("UiElement/StringParamsErr", "params error."));
            }
            // The element is located first with the same fixed search, and the ancestor lookup
            // then starts from it.
            UIRobot robot = new UIRobot();
            using (var element = robot.FindElement(strElementSelector, 10000))
            {
                if (element == null)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "{}";
                    }
                    throw new Exception("Exception in UiElement.GetAncestor," + StringResWapper.TryGetString("UiElement/StringElementNotFound", "Element not found."));
                }
                try
                {
                    // upLevels is forwarded without range checks; UiElementGetAncestor interprets
                    // 0, positive and negative levels.
                    return element.UiElementGetAncestor(upLevels, option);
                }
                catch (Exception ex)
                {
                    if (optArgs.bContinueOnError)
                    {
                        return "{}";
                    }
                    throw new Exception("Exception in UiElement.GetAncestor," + StringResWapper.TryGetString("UiElement/StringGetAncestorExp", "unexpected error ") + ex.Message);
                }
            }
        }
        #endregion
    }
}
