/*
 * Wraps a UI element that an external plugin module handles. Mouse, keyboard, text, check-state,
 * selection, attribute, rectangle, screenshot and table-extraction requests go to that module,
 * which answers with JSON strings that are parsed here. Plugin modules are found once, into a
 * static list, by reading config.json files in the subfolders of a support folder under the
 * working directory. The constructor turns a selector into a module cache id and checks that the
 * module can report a rectangle for it. Every later call passes the element's window handle and
 * that cache id back to the module. Most actions wait the optional delay before and after, and
 * many catch module errors, write them to the console and return a default value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace UIRobotCore
{
    /// <summary>
    /// Element type whose lookups and actions go through a PluginModule and not through UI
    /// Automation patterns. The base AutomationElement is kept only for its native window handle
    /// and for base-class helpers.
    /// </summary>
    class UIRobotPluginTemplateElement : UIRobotElement
    {
        const string CLASS_NAME = "UIRobotPluginTemplateElement";
        /// <summary>
        /// Static initializer, so LoadPluginModules runs once when the class is first used, and the
        /// list then stays as loaded for the whole process.
        /// </summary>
        public static List<PluginModule> _pluginModules = LoadPluginModules();

        /// <summary>
        /// Module that resolved this element; every operation below is forwarded to it.
        /// </summary>
        private PluginModule _module = null;

        /// <summary>
        /// Cache id returned by the module for the selector. The constructor ensures it is
        /// non-empty, and it is the key passed to every later module call.
        /// </summary>
        private string _eleIdInfo;
        /// <summary>
        /// Parsed form of the selector string, used by GetSelector and by UiElementDataScrap to
        /// read the html tagName.
        /// </summary>
        private JObject _eleSelector;
        /// <summary>
        /// Order matters: the module resolves the selector before it is parsed, so a selector that
        /// is not JSON still reaches the module first and then throws in JObject.Parse.
        /// Construction fails with an exception when the id is empty, the rectangle string is
        /// empty, or retCode is not 0.
        /// </summary>
        public UIRobotPluginTemplateElement(PluginModule mod, AutomationElement ele, string sel) : base(ele)
        {
            // UI Automation reports 0 here for elements without a window of their own, and that
            // value is then passed to the module as is.
            _currentHandle = (IntPtr)ele.Current.NativeWindowHandle;
            _module = mod;
            _eleIdInfo = _module.ElementCacheIdFromSelector(_currentHandle, sel);
            _eleSelector = JObject.Parse(sel);
            if (string.IsNullOrEmpty(_eleIdInfo))
            {
                throw new Exception("Plugin element not found,cachedId empty.");
            }
            string strRectangle = _module.GetRectangleFromElem(_currentHandle, _eleIdInfo);
            if (string.IsNullOrEmpty(strRectangle))
            {
                throw new Exception("Plugin element not found,rect empty.");
            }
            JObject rect = JObject.Parse(strRectangle);
            // A present, non-zero retCode in the rectangle JSON means the module could not locate
            // the element, so the instance is rejected.
            if ((int)rect["retCode"] != 0)
            {
                throw new Exception("Plugin element not found,rect code failed.");
            }
        }
        /// <summary>
        /// Re-serializes the parsed selector, so whitespace and formatting may differ from the
        /// string given to the constructor.
        /// </summary>
        public override string GetSelector()
        {
            return JsonConvert.SerializeObject(_eleSelector);
        }
        /// <summary>
        /// Scans support\&lt;sub&gt;\config.json relative to the current working directory. A
        /// usable config has mod_filename naming a file in the same subfolder, the keys
        /// key_classes, process_filter, selector_field and mod_lang, and a non-zero on_off. Any
        /// exception while handling one subfolder is written to the console, and the scan moves on
        /// to the next subfolder.
        /// </summary>
        private static List<PluginModule> LoadPluginModules()
        {
            List<PluginModule> mods = new List<PluginModule>();
            if (Directory.Exists(".\\support"))
            {
                DirectoryInfo support = new DirectoryInfo(".\\support");
                foreach (var subFolder in support.GetDirectories())
                {
                    string strConfig = subFolder.FullName + "\\config.json";
                    if (File.Exists(strConfig))
                    {
                        try
                        {
                            string strConfigJson = File.ReadAllText(strConfig,Encoding.UTF8);
                            JObject config = JObject.Parse(strConfigJson);
                            // If mod_filename is absent the cast gives null, the path ends in a
                            // backslash, and the File.Exists check below rejects it.
                            string modFile = subFolder.FullName + "\\" + (string)config["mod_filename"];
                            if (!File.Exists(modFile))
                            {
                                Console.WriteLine(modFile + "not exist.");
                                continue;
                            }
                            // Required keys are checked only after the module file is confirmed,
                            // so a bad config with a missing file reports only the missing file.
                            if (null == config.Property("key_classes") ||
                                null == config.Property("process_filter") ||
                                null == config.Property("selector_field")||
                                null == config.Property("mod_lang"))
                            {
                                Console.WriteLine("Plugin config error.");
                                continue;
                            }
                            // A missing on_off counts as disabled, and such plugins are skipped
                            // without any message.
                            if (null == config.Property("on_off") || 0 == (int)config["on_off"])
                            {
                                continue;
                            }
                            // key_classes must be a JSON array; any other type throws
                            // InvalidCastException, which the catch below logs.
                            JArray classes = (JArray)config["key_classes"];
                            JArray mixedClasses = new JArray();
                            // mixed_mode_classes is optional and defaults to an empty array.
                            if (null != config.Property("mixed_mode_classes"))
                            {
                                mixedClasses = (JArray)config["mixed_mode_classes"];
                            }
                            string strProcessFilter = (string)config["process_filter"];

                            string selField = (string)config["selector_field"];

                            string modLang = (string)config["mod_lang"];
                            
                            // Only "stdc" and "dotnet" produce a module; any other mod_lang value
                            // is skipped without a message.
                            if(modLang == "stdc")
                            {
                                mods.Add(new PluginSTDCModule(classes.ToObject<List<string>>().ToArray(), mixedClasses.ToObject<List<string>>().ToArray(), strProcessFilter, selField, modFile));

                            }
                            else if(modLang == "dotnet")
                            {
                                mods.Add(new PluginDotNetModule(classes.ToObject<List<string>>().ToArray(), mixedClasses.ToObject<List<string>>().ToArray(), strProcessFilter, selField, modFile));
                            }
                            
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }

                    }
                }
            }
            return mods;
        }
        /// <summary>
        /// Scrolls the element into view before reading its rectangle, so the rectangle read
        /// afterwards reflects the scrolled on-screen position.
        /// </summary>
        private Point CalcClickPoint(OptionalArgs optArgs)
        {
            _module.ScrollIntoView(_currentHandle, _eleIdInfo);
            Rect rect = BoundingRectangleOfScreen;
            return CalcPointOffset(rect, optArgs);
        }
        public override void MouseAction(string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            // When the string does not parse, Enum.TryParse writes the enum's default (zero) value
            // into the out variable, replacing the value assigned on this line; the same holds for
            // each TryParse call below.
            Common.MouseButtonType eButton = Common.MouseButtonType.left;
            Enum.TryParse<Common.MouseButtonType>(sButton,out eButton);

            Common.MouseActionType eType = Common.MouseActionType.click;
            Enum.TryParse<Common.MouseActionType>(sType,out eType);

            OptionalArgs optArgs = new OptionalArgs(option);

            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (optArgs.bSetForeground)
            {
                this.SetForeground();
            }

            // A left button with UIA simulation uses the module's own click by id and no
            // coordinates. A double click becomes two module clicks, and every other action type
            // becomes a single click.
            if (Common.MouseButtonType.left == eButton && optArgs.sSimulate == Common.SimulateModel.UIA)
            {
                try
                {
                    // If a module click throws, the exception is written to the console,
                    // iDelayAfter is skipped, and the method still returns without trying a
                    // coordinate click.
                    _module.ClickElement(_currentHandle,_eleIdInfo,true);
                    if (Common.MouseActionType.dbclick == eType)
                    {
                        _module.ClickElement(_currentHandle, _eleIdInfo, true);
                    }
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                return;
            }

            // Every other button or simulation mode clicks at a screen point derived from the
            // element's scrolled-into-view rectangle and the offset options.
            Point ptClick = this.CalcClickPoint(optArgs);
            int x = (int)ptClick.X;
            int y = (int)ptClick.Y;
            UIRobot.MouseSimulateOrMessage(_currentHandle, x, y, eButton, eType, optArgs);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// Hovers at the same point a click would use; hover errors are logged to the console and
        /// to the logger, and the delay after still runs.
        /// </summary>
        public override void MouseHover(int iTimeOut, string option = null)
        {

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (optArgs.bSetForeground)
            {
                this.SetForeground();
            }
            Point ptClick = this.CalcClickPoint(optArgs);
            try
            {
                UIRobot.HoverSimulateOrMessage(_currentHandle, (int)ptClick.X,(int)ptClick.Y, optArgs);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.Instance.D(CLASS_NAME, e.Message);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// Tries the module's value setter first, when UIA simulation is chosen. The fourth
        /// argument is !bEmptyField, so it is true when the field is not to be cleared. If that
        /// call throws, control falls through to focusing the element and typing.
        /// </summary>
        public override void KeyboardInputText(string sText, bool bEmptyField, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            if (optArgs.bSetForeground)
            {
                this.SetForeground();
            }
            try
            {
                // On success this path returns here, so the focus, clearing and typing steps below
                // run only for other simulation modes or after a module failure.
                if (optArgs.sSimulate == Common.SimulateModel.UIA)
                {
                    _module.SetElementValue(_currentHandle,_eleIdInfo,sText,!bEmptyField);
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            try
            {
                try
                {
                    try {
                        // Focus goes to the element through the module, followed by a 100 ms pause
                        // before any keystroke is sent. A focus failure is only logged, and typing
                        // goes on.
                        _module.SetElementFocus(_currentHandle, _eleIdInfo);
                        UIRobot.InterruptibleDelay(100);
                    }
                    catch (Exception e) 
                    {
                        Console.WriteLine(e);
                    }
                }
                catch (InvalidOperationException e)
                {
                    Console.WriteLine(e);
                }
                // Clearing runs in stages. Backspace is sent while the value keeps getting
                // shorter. If it stops shrinking, the module setter is asked for "". If text still
                // remains, select-all and delete keystrokes are sent.
                if (bEmptyField)
                {
                    // Starts at 65535 so the first reading always counts as shorter. Example:
                    // "abc" leads to backspaces at lengths 3, 2 and 1, then "" sets oldLen to 0.
                    // If "abc" stays "abc", the loop stops with oldLen 3.
                    int oldLen = 65535;
                    while (true)
                    {
                        string val = UiElementGetValue();
                        if (val.Length == 0)
                        {
                            oldLen = 0;
                            break;
                        }
                        if (val.Length >= oldLen)
                        {
                            break;
                        }
                        oldLen = val.Length;
                        SendKeys.SendWait("{BACKSPACE}");
                    }
                    // A non-zero oldLen means backspacing stalled with text left, so the value is
                    // set to empty through the module instead.
                    if (oldLen > 0)
                    {
                        _module.SetElementValue(_currentHandle, _eleIdInfo,"", false);
                    }
                    
                    if (UiElementGetValue().Length > 0)
                    {
                        // Ctrl+Home followed by Ctrl+Shift+End selects from the start to the end
                        // of the field, and the backspace then deletes that selection.
                        SendKeys.SendWait("^{HOME}");
                        SendKeys.SendWait("^+{END}");
                        SendKeys.SendWait("{BACKSPACE}");
                    }
                }
                // Types the text into the element's window with iDelayBetweenKeys between keys.
                // Any exception in the focus, clear or typing steps is written to the console, and
                // the delay after still runs.
                UIRobot.KeyboardSimulateOrMessageString(_currentHandle, sText, iDelayBetweenKeys, optArgs);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// The module sets focus and a 100 ms pause follows before the key code is pressed. An
        /// error after the focus step is logged to the console and logger, and iDelayAfter is then
        /// skipped.
        /// </summary>
        public override void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = 10, int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            try
            {
                if (optArgs.bSetForeground)
                {
                    this.SetForeground();
                }

                try
                {
                    _module.SetElementFocus(_currentHandle, _eleIdInfo);
                    UIRobot.InterruptibleDelay(100);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                UIRobot.KeyboardSimulateOrMessageKeyCode(_currentHandle, iKeyCode, "press", optArgs);
                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Logger.Instance.D(CLASS_NAME, e.Message);
            }
        }
        /// <summary>
        /// Reads the element's text runs from the module, as JSON of the form
        /// {"texts":[{"text":..,"rect":{x,y,width,height}}]}. It clicks inside the rectangle of the
        /// run at which the match count reaches iOccurrence. When nothing matches, or any step
        /// throws, nothing is clicked and only the delay after runs.
        /// </summary>
        public override void TextClick(string sText, string sRule = "instr", int iOccurrence = 1, string sButton = "left", string sType = "click", int iTimeOut = 30000, string option = null)
        {
            Common.TextMatchRule eRule = Common.TextMatchRule.instr;
            Enum.TryParse<Common.TextMatchRule>(sRule, out eRule);

            Common.MouseButtonType eButton = Common.MouseButtonType.left;
            Enum.TryParse<Common.MouseButtonType>(sButton, out eButton);

            Common.MouseActionType eType = Common.MouseActionType.click;
            Enum.TryParse<Common.MouseActionType>(sType, out eType);

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            int iOccurrenceCount = 0;
            try
            {
                string strTxts = _module.GetElementTextInfo(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(strTxts))
                {
                    JObject ch = JObject.Parse(strTxts);
                    JArray arrTexts = (JArray)ch["texts"];
                    foreach (JObject child in arrTexts)
                    {
                        string text = (string)child["text"];
                        // The counter is passed by ref and checked against iOccurrence after each
                        // positive match. The click therefore happens on the first run after which
                        // the count reaches iOccurrence.
                        if (TextMatchPosition(text, sText, eRule, ref iOccurrenceCount, iOccurrence).pos >= 0)
                        {
                            if (iOccurrenceCount >= iOccurrence)
                            {
                                JObject tmpRct = (JObject)child["rect"];
                                // The offset point is computed from this run's rectangle, not the
                                // whole element's, so the click lands on the matched text.
                                Rect rect = new Rect((int)tmpRct["x"], (int)tmpRct["y"], (int)tmpRct["width"], (int)tmpRct["height"]);
                                Point ptClick = this.CalcPointOffset(rect, optArgs);
                                int x = (int)ptClick.X;
                                int y = (int)ptClick.Y;
                                UIRobot.MouseSimulateOrMessage(_currentHandle, x, y, eButton, eType, optArgs);
                                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// Same search as TextClick, but the mouse only hovers over the matched run; a failed
        /// lookup or parse is silently ignored.
        /// </summary>
        public override void TextHover(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            Common.TextMatchRule eRule = Common.TextMatchRule.instr;
            Enum.TryParse<Common.TextMatchRule>(sRule, out eRule);

            OptionalArgs optArgs = new OptionalArgs(option);

            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            int iOccurrenceCount = 0;
            try
            {
                string strTxts = _module.GetElementTextInfo(_currentHandle,_eleIdInfo);
                if (!string.IsNullOrEmpty(strTxts))
                {
                    JObject ch = JObject.Parse(strTxts);
                    JArray arrTexts = (JArray)ch["texts"];
                    foreach (JObject child in arrTexts)
                    {
                        string text = (string)child["text"];
                        if (TextMatchPosition(text, sText, eRule, ref iOccurrenceCount, iOccurrence).pos >= 0)
                        {
                            if (iOccurrenceCount >= iOccurrence)
                            {
                                JObject tmpRct = (JObject)child["rect"];
                                Rect rect = new Rect((int)tmpRct["x"], (int)tmpRct["y"], (int)tmpRct["width"], (int)tmpRct["height"]);
                                Point ptClick = this.CalcPointOffset(rect, optArgs);
                                UIRobot.HoverSimulateOrMessage(_currentHandle, (int)ptClick.X, (int)ptClick.Y,optArgs);
                                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// Finds the matched text run and returns the module selector of whatever element lies one
        /// pixel inside the run's top-left corner. Without a match, or on any exception, it returns
        /// "{}".
        /// </summary>
        public override string TextFind(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            Common.TextMatchRule eRule = Common.TextMatchRule.instr;
            Enum.TryParse<Common.TextMatchRule>(sRule, out eRule);

            OptionalArgs optArgs = new OptionalArgs(option);

            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            int iOccurrenceCount = 0;
            try
            {
                string strTxts = _module.GetElementTextInfo(_currentHandle,_eleIdInfo);
                if (!string.IsNullOrEmpty(strTxts))
                {
                    JObject ch = JObject.Parse(strTxts);
                    JArray arrTexts = (JArray)ch["texts"];
                    foreach (JObject child in arrTexts)
                    {
                        string text = (string)child["text"];
                        if (TextMatchPosition(text, sText, eRule, ref iOccurrenceCount, iOccurrence).pos >= 0)
                        {
                            if (iOccurrenceCount >= iOccurrence)
                            {
                                // Here the delay after runs before the point lookup and the
                                // selector lookup, not after them.
                                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                                JObject tmpRct = (JObject)child["rect"];

                                // Both corner pairs are the same point, so the lookup is by a
                                // single point. Example: a run at x=40, y=60 queries (41,61).
                                string cachedId = _module.ElementCacheIdFromPoint(_currentHandle, 
                                    (int)tmpRct["x"]+1, (int)tmpRct["y"]+1, 
                                    (int)tmpRct["x"]+1, (int)tmpRct["y"]+1);
                                return _module.GetElementSelector(_currentHandle, cachedId);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return "{}";
        }
        /// <summary>
        /// Returns true as soon as the match count reaches iOccurrence, and false when the text
        /// list is empty, nothing matches, or the module or parsing throws.
        /// </summary>
        public override bool TextExists(string sText, string sRule = "instr", int iOccurrence = 1, int iTimeOut = 30000, string option = null)
        {
            Common.TextMatchRule eRule = Common.TextMatchRule.instr;
            Enum.TryParse<Common.TextMatchRule>(sRule, out eRule);

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            int iOccurrenceCount = 0;
            try
            {
                string strTxts = _module.GetElementTextInfo(_currentHandle,_eleIdInfo);
                if (!string.IsNullOrEmpty(strTxts))
                {
                    JObject ch = JObject.Parse(strTxts);
                    JArray arrTexts = (JArray)ch["texts"];
                    foreach (JToken child in arrTexts)
                    {
                        string text = (string)((JObject)child)["text"];
                        if (TextMatchPosition(text, sText, eRule, ref iOccurrenceCount, iOccurrence).pos >= 0)
                        {
                            if (iOccurrenceCount >= iOccurrence)
                            {
                                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return false;
        }
        /// <summary>
        /// Joins all text runs with no separator, so ["Hello"," world"] gives "Hello world". When
        /// the joined text is empty it falls back to the element value, and on any exception it
        /// returns "".
        /// </summary>
        public override string TextGet(int iTimeOut = 30000, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);

            try
            {
                StringBuilder sb = new StringBuilder();
                string textInfo = _module.GetElementTextInfo(_currentHandle,_eleIdInfo);

                if (!string.IsNullOrEmpty(textInfo)) {
                    JObject ch = JObject.Parse(textInfo);
                    JArray arrTexts = (JArray)ch["texts"];
                    foreach (JToken child in arrTexts)
                    {
                        string text = (string)((JObject)child)["text"];
                        sb.Append(text);
                    }
                }

                if (string.IsNullOrEmpty(sb.ToString()))
                {
                    sb.Append(UiElementGetValue());
                }
                
                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                return sb.ToString();
            }
            catch (Exception)
            {
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return "";
        }
        /// <summary>
        /// Each child entry may be a string id or a JSON object. The object form is re-serialized
        /// so both can be passed to GetElementSelector. There is no try block, so a module or parse
        /// error reaches the caller.
        /// </summary>
        public override string UiElementGetChildren(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            JArray arr = new JArray();
            string strChildren = _module.GetElementChildren(_currentHandle, _eleIdInfo);
            if (!string.IsNullOrEmpty(strChildren))
            {
                JObject ch = JObject.Parse(strChildren);
                JArray arrChildren = (JArray)ch ["children"];
                foreach (JToken child in arrChildren)
                {
                    string chSel;
                    if(child.Type == JTokenType.String)
                    {
                        chSel = (string)child;
                    }else 
                    {
                        chSel = JsonConvert.SerializeObject(child);
                    }
                    // Each child's selector string must itself be a JSON object, or JObject.Parse
                    // throws.
                    arr.Add(JObject.Parse(_module.GetElementSelector(_currentHandle, chSel)));
                }
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return JsonConvert.SerializeObject(arr);
        }
        /// <summary>
        /// Reports checked only when the module's "checked" field equals 1; any other value, an
        /// empty reply or an exception gives false.
        /// </summary>
        public override bool UiElementGetCheck(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            try
            {
                string attrInfo = _module.GetElementChecked(_currentHandle, _eleIdInfo);
                if (!string.IsNullOrEmpty(attrInfo))
                {
                    JObject ch = JObject.Parse(attrInfo);
                    if(1 == (int)ch["checked"])
                    {
                        UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return false;
        }
        /// <summary>
        /// Forwards the wanted state with a fixed true flag to the module. Failures are logged to
        /// the console, and the delay after still runs.
        /// </summary>
        public override void UiElementSetCheck(bool bCheck = true, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            
            try
            {
                _module.SetElementChecked(_currentHandle, _eleIdInfo, bCheck,true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// The selection mode is sent to the module as its integer enum value. The result is the
        /// module's selectedItems array serialized, "[]" for an empty reply, and "[]" on an
        /// exception.
        /// </summary>
        public override string UiElementGetSelect(string sMode = "text", string option = null)
        {
            Common.SelectionModel eMode = Common.SelectionModel.TEXT_MODEL;
            Enum.TryParse<Common.SelectionModel>(sMode, out eMode);

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            try
            {
                JArray selectedItems = new JArray();
                string strItems = _module.GetElementSelectedItems(_currentHandle, _eleIdInfo, (int)eMode);

                if (!string.IsNullOrEmpty(strItems))
                {
                    JObject ch = JObject.Parse(strItems);
                    selectedItems = (JArray)ch["selectedItems"];
                }
                UIRobot.InterruptibleDelay(optArgs.iDelayAfter);

                return JsonConvert.SerializeObject(selectedItems);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return "[]";
        }
        /// <summary>
        /// arrItem is passed through unchanged as a string, together with the integer mode; module
        /// errors are logged and not raised.
        /// </summary>
        public override void UiElementSetSelect(string arrItem, string sMode = "text", string option = null)
        {
            Common.SelectionModel eMode = Common.SelectionModel.TEXT_MODEL;
            Enum.TryParse<Common.SelectionModel>(sMode, out eMode);

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            try
            {
                _module.SetElementSelectedItems(_currentHandle, _eleIdInfo, arrItem,(int)eMode);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// The module call sits outside the try, so its exceptions reach the caller. Only parsing
        /// of the reply is guarded, and an empty reply or a parse failure returns "".
        /// </summary>
        public override string UiElementGetAttribute(string sAttribute, string option = null)
        {

            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            string attrInfo = _module.GetElementAttribute(_currentHandle,_eleIdInfo,sAttribute);
            try {
                if (!string.IsNullOrEmpty(attrInfo))
                {
                    JObject ch = JObject.Parse(attrInfo);
                    UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
                    return (string)ch["attr"];
                }
            }catch (Exception e)
            {
                Console.WriteLine(e);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return "";
        }
        /// <summary>
        /// There is no error handling, so a module exception reaches the caller and skips the delay
        /// after.
        /// </summary>
        public override void UiElementSetAttribute(string sAttribute, string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            _module.SetElementAttribute(_currentHandle, _eleIdInfo,sAttribute,sValue);
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// Returns the "value" field of the module reply, or "" when the reply is empty or the call
        /// or parse throws. KeyboardInputText and TextGet use it with default options.
        /// </summary>
        public override string UiElementGetValue(string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            string valueInfo;
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            string strText = "";
            try
            {
                valueInfo = _module.GetElementValue(_currentHandle,_eleIdInfo);
                if (!string.IsNullOrEmpty(valueInfo))
                {
                    JObject ch = JObject.Parse(valueInfo);
                    strText = (string)ch["value"];
                }
            }
            catch (Exception)
            {
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return strText;
        }
        /// <summary>
        /// Passes false in the argument that KeyboardInputText sets to !bEmptyField. Errors are
        /// logged to the console only.
        /// </summary>
        public override void UiElementSetValue(string sValue, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            try
            {
                _module.SetElementValue(_currentHandle, _eleIdInfo, sValue,false);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// Starts from the element's screen rectangle. "root" makes x and y relative to the main
        /// window, and "parent" makes them relative to the module-reported parent rectangle. Any
        /// other value leaves screen coordinates, and width and height are never changed.
        /// </summary>
        public override string UiElementGetRect(string sRelative = "parent", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            Rect eleRect = BoundingRectangleOfScreen;
            int x = (int)eleRect.X;
            int y = (int)eleRect.Y;
            int width = (int)eleRect.Width;
            int height = (int)eleRect.Height;

            if (sRelative == "root" )
            {
                Rect mainRect = AutomationElement.FromHandle(_mainWindowHandle).Current.BoundingRectangle;
                x -= (int)mainRect.X;
                y -= (int)mainRect.Y;
            }

            // Example: an element at screen (300,200) under a parent at (250,150) returns x=50,
            // y=50. If no parent id or rectangle is returned, screen coordinates remain.
            if (sRelative == "parent")
            {
                string parentId = _module.GetElementParentId(_currentHandle, _eleIdInfo);

                if (!string.IsNullOrEmpty(parentId))
                {
                    string parentRectInfo = _module.GetRectangleFromElem(_currentHandle, parentId);

                    if (!string.IsNullOrEmpty(parentRectInfo))
                    {
                        JObject ch = JObject.Parse(parentRectInfo);
                        Rect parentRect = new Rect((int)ch["x"], (int)ch["y"], (int)ch["width"], (int)ch["height"]);
                        x -= (int)parentRect.X;
                        y -= (int)parentRect.Y;
                    }
                }
            }

            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return JsonConvert.SerializeObject(new JObject {
                { "x",x},{ "y",y},{ "width",width},{ "height",height}
            });
        }
        /// <summary>
        /// Screen rectangle from the module's rectangle JSON. Unlike the constructor, it does not
        /// check retCode, and it returns Rect.Empty when the reply is empty or parsing fails.
        /// </summary>
        private Rect BoundingRectangleOfScreen
        {
            get
            {
                try
                {
                    string strRectangle = _module.GetRectangleFromElem(_currentHandle, _eleIdInfo);
                    if (!string.IsNullOrEmpty(strRectangle))
                    {
                        JObject rect = JObject.Parse(strRectangle);
                        return new Rect((int)rect["x"], (int)rect["y"], (int)rect["width"], (int)rect["height"]);
                    }
                }
                catch (Exception)
                {

                }
                return Rect.Empty;
            }
        }

        /// <summary>
        /// Reads a computed CSS value and accepts only whole numbers in pixels: "12px" gives 12,
        /// while "1.5px", "auto" or any failure gives 0.
        /// </summary>
        private int GetCssAsInt(string cssName)
        {
            try
            {
                string cssInfo = _module.GetElementCss(_currentHandle,_eleIdInfo, cssName);
                if (!string.IsNullOrEmpty(cssInfo))
                {
                    JObject ch = JObject.Parse(cssInfo);
                    string css = (string)ch["css"];
                    if (css.EndsWith("px"))
                    {
                        int val = 0;
                        if( int.TryParse(css.Substring(0,css.Length-2),out val))
                        {
                            return val;
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return 0;
        }

        /// <summary>
        /// Builds the capture rectangle from the element's box. "margin" grows it outward by the
        /// CSS margins, "padding" shrinks it by the border widths, and "content" shrinks it by both
        /// borders and padding. Any other mode keeps the rectangle unchanged.
        /// </summary>
        public override void UiElementScreenShot(string sFile, string sMode = "content", string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            Rect rectWithMargin = BoundingRectangleOfScreen;
            int leftMargin = (int)rectWithMargin.Left;
            int topMargin = (int)rectWithMargin.Top;
            int rightMargin = (int)rectWithMargin.Right;
            int bottomMargin = (int)rectWithMargin.Bottom;

            if (sMode == "margin")
            {
                leftMargin -= GetCssAsInt("margin-left");
                topMargin -= GetCssAsInt("margin-top");
                rightMargin += GetCssAsInt("margin-right");
                bottomMargin += GetCssAsInt("margin-bottom");
            }
            else if (sMode == "padding" || sMode == "content")
            {
                leftMargin += GetCssAsInt("border-left-width");
                topMargin += GetCssAsInt("border-top-width");
                rightMargin -= GetCssAsInt("border-right-width");
                bottomMargin -= GetCssAsInt("border-bottom-width");

                // Example for "content": left 100 and right 300 with 2px borders and 10px padding
                // give left 112, right 288 and a width of 176.
                if (sMode == "content")
                {
                    leftMargin += GetCssAsInt("padding-left");
                    topMargin += GetCssAsInt("padding-top");
                    rightMargin -= GetCssAsInt("padding-right");
                    bottomMargin -= GetCssAsInt("padding-bottom");
                }
            }

            // The capture is taken relative to the main window handle, with width and height
            // derived from the adjusted edges.
            ShotAll(sFile, _mainWindowHandle, new Rect(leftMargin, topMargin, rightMargin - leftMargin, bottomMargin - topMargin));
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
        }
        /// <summary>
        /// The metadata JSON needs an integer ExtractTable and a Columns entry. Columns is
        /// forwarded only when its text form is longer than two characters, so "[]" becomes an
        /// empty column list. The grid array is returned when retCode is 0, and otherwise "[]".
        /// </summary>
        public override string UiElementDataScrap(string objExtractMetaData, string option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            JObject md = JObject.Parse(objExtractMetaData);
            int extTable = (int)md["ExtractTable"];
            string strColumns = md["Columns"].ToString();
            JArray colAttr = new JArray();
            if (!String.IsNullOrEmpty(strColumns) && strColumns.Length > 2)
            {
                colAttr = (JArray)md["Columns"];
            }
            
            JArray rtn = new JArray();
            string cachedId=_eleIdInfo;
            JObject tmpHtml = (JObject)_eleSelector["html"];
            if (null != tmpHtml) {
                string tagName = (string)tmpHtml["tagName"];
                // For table extraction from a non-TABLE element, the code climbs toward a TABLE
                // ancestor and stops at BODY, at a missing parent, or at an unreadable tag. The
                // counter allows at most three steps up: i moves 0 to 1 to 2 to 3, and the fourth
                // pass breaks before moving.
                if (0 != extTable && !String.IsNullOrEmpty(tagName))
                {
                    tagName = tagName.ToUpper();
                    int i=0;
                    while ("TABLE" != tagName)
                    {
                        string parentId = _module.GetElementParentId(_currentHandle,cachedId);
                        if (String.IsNullOrEmpty(parentId))
                        {
                            break;
                        }
                        string arrAttr = _module.GetElementAttribute(_currentHandle, parentId, "tag");
                        try
                        {
                            // Reads the parent's tag through the same attribute call as
                            // UiElementGetAttribute. A reply without "attr" throws here and ends
                            // the climb.
                            tagName = ((string)JObject.Parse(arrAttr)["attr"]).ToUpper();
                        }
                        catch (Exception)
                        {
                            break;
                        }
                        if ("BODY" == tagName) {
                            break;
                        }
                        if(i++ >= 3)
                        {
                            break;
                        }
                        // The id moves up only after the BODY and step-limit checks, so the
                        // extraction target never becomes the BODY element.
                        cachedId = parentId;
                    }
                }
            }
            // The integer flag becomes a bool, so any non-zero ExtractTable means table mode.
            string gridInfo = _module.OnExtractDataByPattern(_currentHandle, cachedId, Convert.ToBoolean(extTable), JsonConvert.SerializeObject(colAttr));
            if (!String.IsNullOrEmpty(gridInfo))
            {
                JObject gridObj = JObject.Parse(gridInfo);
                if(null != gridObj && 0 == (int)gridObj["retCode"])
                {
                    JObject data = (JObject)gridObj["data"];
                    rtn = (JArray)data["grid"];
                }
            }
            return JsonConvert.SerializeObject(rtn);
        }
        /// <summary>
        /// Walks up at most upLevels parents and stops early when there is no parent or a parent id
        /// repeats the current one. With upLevels of 0 or less, it returns this element's own
        /// selector. Example: 2 gives the grandparent when both levels exist.
        /// </summary>
        public override string UiElementGetAncestor(int upLevels, string option = null)
        {

            OptionalArgs optArgs = new OptionalArgs(option);

            UIRobot.InterruptibleDelay(optArgs.iDelayBefore);
            string cachedId = _eleIdInfo;
            while (upLevels-- > 0)
            {
                string parentId = _module.GetElementParentId(_currentHandle, cachedId);
                if (String.IsNullOrEmpty(parentId) || parentId == cachedId)
                {
                    break;
                }
                cachedId = parentId;
            }
            if (String.IsNullOrEmpty(cachedId))
            {
                throw new Exception("No parent");
            }
            UIRobot.InterruptibleDelay(optArgs.iDelayAfter);
            return _module.GetElementSelector(_currentHandle, cachedId);
        }
    }
}
