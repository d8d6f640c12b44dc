using System;
using System.Drawing;
using System.Runtime.InteropServices;
using EltaRen;
using Newtonsoft.Json.Linq;
using UIRobotCore;

namespace UiDetection
{
    /// <summary>
    /// The detection plug-in: a target is a rectangle ({"rect":{"x","y","width","height"}}, as
    /// detection gives it) within a context element that UIRobotCore finds by its selector; mouse and
    /// keyboard act on the target's middle through UIRobotCore, and text comes from the recognition
    /// engine. Failures throw "Exception in UiDetection.&lt;method&gt;,..." unless bContinueOnError.
    /// </summary>
    [Guid("6C1F8E93-4B2A-4E37-9C6D-1A5B2E8F0D41")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(UiDetection_Interface))]
    public class UiDetectionAuto : UiDetection_Interface
    {
        public string Version()
        {
            return "1.1.1.1";
        }

        static bool IsEmpty(string selector) => string.IsNullOrEmpty(selector) || selector == "{}";

        /// <summary>
        /// Finds the context and hands it, with its rectangle and the target's on the screen, to the
        /// action; an empty selector or a context not found within iTimeOut is the method's failure.
        /// </summary>
        static T OnTarget<T>(string method, string sContext, string sElementSelector, int iTimeOut, string sOption, Func<IUIRobotElement, Rectangle, Rectangle, T> action)
        {
            var opt = new OptionalArgs(sOption);
            if (IsEmpty(sContext) || IsEmpty(sElementSelector))
            {
                if (opt.bContinueOnError)
                    return default(T);
                throw new ArgumentException("Exception in UiDetection." + method + "," + StringResWapper.TryGetString(@"UiDetection/StringSelectorEmpty", "Selector empty."));
            }
            using (IUIRobotElement context = new UIRobot().FindElement(sContext, iTimeOut))
            {
                if (context == null)
                {
                    if (opt.bContinueOnError)
                        return default(T);
                    throw new Exception("Exception in UiDetection." + method + "," + StringResWapper.TryGetString(@"UiDetection/StringElementNotFound", "Element not found."));
                }
                JObject screen = JObject.Parse(context.UiElementGetRect("screen"));
                var contextRect = new Rectangle((int)screen["x"], (int)screen["y"], (int)screen["width"], (int)screen["height"]);
                JObject rect = (JObject)JObject.Parse(sElementSelector)["rect"];
                var target = new Rectangle(contextRect.X + (int)rect["x"], contextRect.Y + (int)rect["y"], (int)rect["width"], (int)rect["height"]);
                return action(context, contextRect, target);
            }
        }

        /// <summary>The option that puts the cursor on the target's middle, measured from the context's top left.</summary>
        static string AtMiddle(Rectangle contextRect, Rectangle target, string sOption)
        {
            JObject option = string.IsNullOrEmpty(sOption) ? new JObject() : JObject.Parse(sOption);
            option["sCursorPosition"] = "TopLeft";
            option["iCursorOffsetX"] = target.X + target.Width / 2 - contextRect.X;
            option["iCursorOffsetY"] = target.Y + target.Height / 2 - contextRect.Y;
            return option.ToString();
        }

        /// <summary>The context (sContext, else sContext1) and the target element must be there, the target's rectangle within the context.</summary>
        public void Scope(string sContext, string sContext1, string sTargetSelector, string sTargetRect, int iTimeOut = 10000, string sOption = "")
        {
            OnTarget("Scope", IsEmpty(sContext) ? sContext1 : sContext, sTargetRect, iTimeOut, sOption, (context, contextRect, target) =>
            {
                using (IUIRobotElement element = IsEmpty(sTargetSelector) ? null : new UIRobot().FindElement(sTargetSelector, iTimeOut))
                {
                    if (element == null && !new OptionalArgs(sOption).bContinueOnError)
                        throw new Exception("Exception in UiDetection.Scope," + StringResWapper.TryGetString(@"UiDetection/StringElementNotFound", "Element not found."));
                }
                return true;
            });
        }

        public void Click(string sContext, string sElementSelector, string sButton = "left", string sType = "click", int iTimeOut = 10000, string sOption = "")
        {
            OnTarget("Click", sContext, sElementSelector, iTimeOut, sOption, (context, contextRect, target) =>
            {
                context.MouseAction(sButton, sType, iTimeOut, AtMiddle(contextRect, target, sOption));
                return true;
            });
        }

        /// <summary>The target's text, as the recognition engine reads it ("OCR", the only kind).</summary>
        public string Get(string sContext, string sElementSelector, string sType = "OCR", int iTimeOut = 10000, string sOption = "")
        {
            return OnTarget("Get", sContext, sElementSelector, iTimeOut, sOption, (context, contextRect, target) => DetectionEngine.Recognize(target));
        }

        /// <summary>Clicks the target, empties it when asked (select all, delete), and types the text.</summary>
        public void InputText(string sContext, string sElementSelector, string sText, bool bEmptyField = false, int iDelayBetweenKeys = 10, int iTimeOut = 10000, string sOption = "")
        {
            OnTarget("InputText", sContext, sElementSelector, iTimeOut, sOption, (context, contextRect, target) =>
            {
                context.MouseAction("left", "click", iTimeOut, AtMiddle(contextRect, target, sOption));
                var robot = new UIRobot();
                if (bEmptyField)
                {
                    robot.KeyboardPress('A', "press", "[\"Ctrl\"]");
                    robot.KeyboardPress(0x2E);
                }
                robot.KeyboardInput(sText, sOption);
                return true;
            });
        }

        public void Hover(string sContext, string sElementSelector, int iTimeOut = 10000, string sOption = "")
        {
            OnTarget("Hover", sContext, sElementSelector, iTimeOut, sOption, (context, contextRect, target) =>
            {
                context.MouseHover(iTimeOut, AtMiddle(contextRect, target, sOption));
                return true;
            });
        }

        /// <summary>Whether the context is there (looked for once) and the target lies within it.</summary>
        public bool Exists(string sContext, string sElementSelector, string sOption = "")
        {
            try
            {
                return OnTarget("Exists", sContext, sElementSelector, 0, sOption, (context, contextRect, target) => contextRect.Contains(target));
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
