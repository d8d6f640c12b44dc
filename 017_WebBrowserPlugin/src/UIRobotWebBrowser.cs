/*
 * Exposes browser automation to COM clients as a thin dispatcher over four browser controls:
 * IExplorerControl, ChromeControl, FirefoxControl and InternalBrowserControl. Bind or Create picks
 * a control by a case-insensitive type name and returns a handle string for it. Every other
 * operation takes that handle back and forwards the call to the matching control. The handles are
 * four random GUID strings in static fields, so they name a browser kind rather than a window, are
 * shared by all instances, and change whenever the type is initialized again. Each public method
 * reads its JSON option string twice: once for bContinueOnError, which turns failures inside the
 * forwarded call into a null, false or 0 result, and once through GetDelay for waits run before
 * and after that call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebBrowserPlugin
{
    /// <summary>
    /// The fixed Guid gives the COM class a stable identity. ClassInterfaceType.None means COM
    /// clients reach it only through WebBrowserPlugin_Interface, which the class both implements
    /// and names as its event source interface.
    /// </summary>
    [Guid("55BA8929-833F-4D4E-BDB5-3F3410D6BD75")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(WebBrowserPlugin_Interface))]
    public class UIRobotWebBrowser : WebBrowserPlugin_Interface
    {
        /// <summary>
        /// Reads the wait times from the option JSON, in milliseconds, since Delay compares them
        /// with TotalMilliseconds. For example {"iDelayAfter":500} gives a before-wait of 0 and an
        /// after-wait of 500. Every caller invokes this outside its guarded try block. So an error
        /// raised here, such as malformed JSON, a non-integer value or a negative delay, reaches
        /// the COM caller as an exception even when bContinueOnError is true.
        /// </summary>
        private void GetDelay(string opt, ref int iDelayBefore, ref int iDelayAfter)
        {
            // Both outputs are reset first, so a null or empty option, or an absent key, leaves
            // the caller with 0 regardless of the values it passed in.
            iDelayBefore = 0;
            iDelayAfter = 0;
            if (string.IsNullOrEmpty(opt))
            {
                return;
            }
            // JObject.Parse throws on text that is not a JSON object, and nothing in this method
            // catches that.
            var jsonObj = JObject.Parse(opt);
            // An empty object "{}" has no values, so both delays stay at zero.
            if (jsonObj != null && jsonObj.HasValues)
            {
                // The ContainsKey checks keep missing keys at zero. A key that is present but
                // holds a value that can't convert to int throws from Value<int>.
                if (jsonObj.ContainsKey("iDelayBefore"))
                {
                    iDelayBefore = jsonObj.Value<int>("iDelayBefore");
                }
                if (jsonObj.ContainsKey("iDelayAfter"))
                {
                    iDelayAfter = jsonObj.Value<int>("iDelayAfter");
                }
            }
            // Both values are checked only after both are read, so
            // {"iDelayBefore":-1,"iDelayAfter":100} throws here rather than half-applying the
            // settings.
            if (iDelayAfter < 0 || iDelayBefore < 0)
            {
                throw new Exception("Delay Time is minus");
            }
        }

        /// <summary>
        /// Waits up to delay milliseconds in 250 ms sleeps, calling NativeMethods.IsStop before
        /// each sleep so a stop request cuts the wait short. The clock is read only between sleeps,
        /// so the real wait rounds up to the next 250 ms step. For 600, the checks fall at about 0,
        /// 250 and 500 ms, and the loop exits near 750 ms. Zero or negative values return at once
        /// without calling IsStop.
        /// </summary>
        private void Delay(int delay)
        {
            if (delay <= 0)
            {
                return;
            }
            // Any exception, including one from IsStop, is swallowed and just ends the wait. A
            // failed delay therefore never fails the browser operation that surrounds it.
            try
            {
                // Elapsed time comes from the wall clock (DateTime.Now), so a system clock change
                // during the wait lengthens or shortens it.
                var start = DateTime.Now;
                while ((DateTime.Now.Subtract(start).TotalMilliseconds < delay))
                {
                    if (NativeMethods.IsStop())
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(250);
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Bind with an empty element. It returns the same handle, null or exception under exactly
        /// the same rules, because Bind never uses the element.
        /// </summary>
        public string BindBrowser(string sType, Int32 iTimeout, string option = null)
        {
            return Bind(string.Empty, sType, iTimeout, option);
        }

        /// <summary>
        /// Returns the shared handle for the browser type on success. The element argument is not
        /// passed on to the browser controls.
        /// </summary>
        public string Bind(string element, string sType, Int32 iTimeout, string option = null)
        {
            // Stays false when option is null, is not JSON, lacks the key, or holds a value that
            // doesn't convert to bool. Any parse or read error in this block is caught and
            // ignored.
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    // Only the bContinueOnError key is read here. The same option string is parsed
                    // again by GetDelay and is also forwarded whole to the chosen control.
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // GetDelay runs before and outside the try below. A negative delay in option therefore
            // throws even when bContinueOnError is true.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                // The type match is case-insensitive: "IE", "Chrome", "FIREFOX" and "PelveNex"
                // are accepted as written in any case.
                if (sType.ToLower() == "ie")
                {
                    // The before-wait runs only after the type has matched. An unsupported type
                    // throws without any wait.
                    Delay(delayBefore);

                    // The control gets the timeout and the full option string, and its bool result
                    // decides the outcome. True returns the handle. False skips the return and
                    // falls through past the catch to the closing check.
                    var bSuccess = IExplorerControl.Bind(iTimeout, option);
                    // The after-wait runs whether the bind succeeded or returned false, but is
                    // skipped if the control throws.
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        // The handle is the static ieins string, identical for every successful IE
                        // bind in this process.
                        return ieins;
                    }
                }
                else if (sType.ToLower() == "chrome")
                {
                    Delay(delayBefore);
                    var bSuccess = ChromeControl.Bind(iTimeout, option);
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        return chromeins;
                    }
                }
                else if (sType.ToLower() == "firefox")
                {
                    Delay(delayBefore);
                    var bSuccess = FirefoxControl.Bind(iTimeout, option);
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        return firefoxins;
                    }
                }
                else if (sType.ToLower() == "pelvenex")
                {
                    Delay(delayBefore);
                    var bSuccess = InternalBrowserControl.Bind(iTimeout, option);
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        // The "pelvenex" type maps to InternalBrowserControl, and its handle is
                        // the internalbrowser string.
                        return internalbrowser;
                    }
                }
                else
                {
                    // This throw sits inside the try, so with bContinueOnError true an unsupported
                    // type returns null instead of raising. A null sType fails at ToLower inside
                    // the same try and is handled the same way.
                    throw new Exception("Unsupported parameter");
                }
            }
            catch (Exception e)
            {
                // A bare throw rethrows with the original stack trace, so COM callers see the
                // control's own exception rather than a wrapper.
                if (bContinueOnError)
                {
                    return null;
                }
                throw;
            }

            // Reached only when the matched control's Bind returned false. For example,
            // ChromeControl.Bind returning false gives null if bContinueOnError is true, and
            // otherwise a generic "Unknown Exception".
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Follows Bind's flow but calls each control's Create with a url. It returns the same
        /// static handle strings as Bind, so a handle from Create and one from Bind for the same
        /// type are equal and work the same in later calls.
        /// </summary>
        public string Create(string sType, string url, Int32 iTimeOut, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                // Same tolerant read as in Bind: a null or malformed option simply leaves
                // bContinueOnError false.
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }

            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Runs outside the guarded block, so its exceptions are never turned into a null
            // return.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                // The ToLower comparisons make "Chrome" and "CHROME" equivalent. A null sType
                // throws here and is handled by the catch below.
                if (sType.ToLower() == "ie")
                {
                    Delay(delayBefore);
                    // The controls take the timeout before the url, the reverse of this method's
                    // own parameter order.
                    var bSuccess = IExplorerControl.Create(iTimeOut, url, option);
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        return ieins;
                    }
                }
                else if (sType.ToLower() == "chrome")
                {
                    Delay(delayBefore);
                    // The option string is forwarded unchanged, so control-specific keys can ride
                    // in the same JSON as bContinueOnError and the delays.
                    var bSuccess = ChromeControl.Create(iTimeOut, url, option);
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        return chromeins;
                    }
                }
                else if (sType.ToLower() == "firefox")
                {
                    Delay(delayBefore);
                    var bSuccess = FirefoxControl.Create(iTimeOut, url, option);
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        return firefoxins;
                    }
                }
                else if (sType.ToLower() == "pelvenex")
                {
                    Delay(delayBefore);
                    var bSuccess = InternalBrowserControl.Create(iTimeOut, url, option);
                    Delay(delayAfter);
                    if (bSuccess)
                    {
                        return internalbrowser;
                    }
                }
                else
                {
                    // Caught just below, so with bContinueOnError true an unknown type name gives
                    // null.
                    throw new Exception("Unsupported parameter");
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    return null;
                }
                throw;
            }

            // Reached when the control's Create returned false rather than throwing.
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Picks the control by comparing web with the four handle strings. A handle that matches
        /// none does nothing and raises no error. That covers null, a mistyped value, or a handle
        /// from an earlier run with different GUIDs.
        /// </summary>
        public void Close(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // The delays are parsed before dispatch, so an invalid delay throws even when the
            // handle would have matched nothing.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                // String == compares by value and case-sensitively, so the handle has to come back
                // exactly as Bind or Create returned it.
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // Only option reaches the control, so any choice of which window to close must
                    // come from option or from state the control keeps.
                    ChromeControl.Close(option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.Close(option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.Close(option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.Close(option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // With no return value, continuing on error just returns. The caller gets no sign
                // that the close failed, and the after-delay is skipped.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Same dispatch and error rules as Close. Show passes only option to the control, and an
        /// unmatched handle returns silently.
        /// </summary>
        public void Show(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // As in every operation here, the delays wrap only the control call, not the option
            // parsing.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // When this throws, the after-delay is skipped and control moves straight to
                    // the catch.
                    ChromeControl.Show(option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.Show(option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.Show(option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.Show(option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // A failed Show with bContinueOnError true is silent to the caller.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Mirrors Show, forwarding to each control's Hide. An unknown handle is ignored rather
        /// than reported.
        /// </summary>
        public void Hide(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // A malformed option throws here, before any control is touched.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The same option string drives bContinueOnError, the delays and whatever
                    // settings the control itself reads.
                    ChromeControl.Hide(option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.Hide(option);
                    Delay(delayAfter);
                }
                else if (web == ieins)

                {
                    Delay(delayBefore);
                    IExplorerControl.Hide(option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.Hide(option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // Continuing on error returns without the after-delay, because the exception
                // skipped it.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the control's bool. Separate if blocks each end in a return, so at most one
        /// control is called, the same as an else-if chain.
        /// </summary>
        public bool SwitchTab(string web, string type, string content, string option = null)
        {
            // False is both this flag's default and the result returned on a swallowed failure, so
            // that result alone can't show whether an error happened.
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }

            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // type and content pass through unchanged. How a tab is matched is decided
                    // entirely by the control.
                    var res = ChromeControl.SwitchTab(type, content, option);
                    Delay(delayAfter);
                    // The after-delay has already run by this point, so the caller receives the
                    // result only after both waits.
                    return res;
                }
                if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.SwitchTab(type, content, option);
                    Delay(delayAfter);
                    return res;
                }

                if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.SwitchTab(type, content, option);
                    Delay(delayAfter);
                    return res;
                }

                if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.SwitchTab(type, content, option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                // With bContinueOnError true, a control exception reads as false, the same as a
                // control that found no matching tab.
                if (bContinueOnError)
                {
                    return false;
                }
                throw;
            }

            // Reached only when web matched no handle. Unlike the void operations, this one
            // reports the miss, as false or as "Unknown Exception".
            if (bContinueOnError)
            {
                return false;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// With bContinueOnError true, false can mean not running, an unknown handle or a swallowed
        /// error, and the caller can't tell which.
        /// </summary>
        public bool IsRunning(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }

            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Even a status query pays the configured before and after waits.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The result is held until the after-delay ends and then returned unchanged.
                    var res = ChromeControl.IsRunning(option);
                    Delay(delayAfter);
                    return res;
                }
                if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.IsRunning(option);
                    Delay(delayAfter);
                    return res;
                }

                if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.IsRunning(option);
                    Delay(delayAfter);
                    return res;
                }

                if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.IsRunning(option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    return false;
                }
                throw;
            }

            // An unmatched handle lands here. It throws "Unknown Exception" unless continuing on
            // error, which gives false.
            if (bContinueOnError)
            {
                return false;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// width, height and bweb are forwarded without any range check in this method, so their
        /// limits and meaning are set by each control.
        /// </summary>
        public void SetSize(string web, Int32 width, Int32 height, bool bweb, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Delay values come from the same JSON as bContinueOnError; e.g.
            // {"bContinueOnError":true,"iDelayBefore":200} waits about 250 ms before resizing.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The arguments go in the same order as this method's parameters, followed by
                    // option.
                    ChromeControl.SetSize(width, height, bweb, option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.SetSize(width, height, bweb, option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.SetSize(width, height, bweb, option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.SetSize(width, height, bweb, option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // Continuing on error returns with no result, so a failed resize leaves no trace
                // for the caller.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Forwards only option to the control's GoForward. An unmatched handle does nothing, as in
        /// the other void operations.
        /// </summary>
        public void GoForward(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Errors from GetDelay bypass the bContinueOnError handling below.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // With no arguments beyond option, any target tab or window has to be known to
                    // the control already.
                    ChromeControl.GoForward(option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.GoForward(option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.GoForward(option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.GoForward(option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // Swallowing here also skips the after-delay, so the next step can start
                // immediately.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// The counterpart of GoForward, calling each control's GoBack with the same delay and
        /// error handling.
        /// </summary>
        public void GoBack(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // A zero or absent delay key makes both waits return at once.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // An exception here skips the after-delay and goes to the catch.
                    ChromeControl.GoBack(option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.GoBack(option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.GoBack(option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.GoBack(option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Forwards to each control's Refresh. Any wait for the reload to finish belongs to the
        /// control or to the configured after-delay.
        /// </summary>
        public void Refresh(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // The waits come only from option; this method has no timeout parameter of its own.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // Only the option string is passed, so reload settings must be expressed
                    // there.
                    ChromeControl.Refresh(option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.Refresh(option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.Refresh(option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.Refresh(option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Calls each control's Stop. Its own before and after waits still end early when
        /// NativeMethods.IsStop reports true.
        /// </summary>
        public void Stop(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Parsed once and shared by both waits of this call.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The control receives option alone, like the other navigation operations.
                    ChromeControl.Stop(option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.Stop(option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.Stop(option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.Stop(option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the control's int result. With bContinueOnError true, 0 is also returned after a
        /// swallowed failure or for an unknown handle. A control result of 0 then can't be told
        /// apart from either.
        /// </summary>
        public int GoURL(string web, string sURL, bool bWait, string sElement, Int32 iTimeOut, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    // Only a genuine bool value enables continuing on error; any read failure is
                    // ignored and leaves it false.
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {
            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // sURL, bWait, sElement and iTimeOut pass through in this order. Any waiting
                    // for the page or element happens inside the control, between this method's
                    // two delays.
                    var res = ChromeControl.GoURL(sURL, bWait, sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.GoURL(sURL, bWait, sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.GoURL(sURL, bWait, sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.GoURL(sURL, bWait, sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    // A swallowed failure gives 0 to the COM caller.
                    return 0;
                }
                throw;
            }

            // Reached only for a handle that matched no control.
            if (bContinueOnError)
            {
                return 0;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Forwards sElement and iTimeOut to the control's WaitPage. This method's own waits add to
        /// the control's time. With iDelayBefore 1000 and iDelayAfter 500, about 1.5 s is spent
        /// beyond the control call.
        /// </summary>
        public int WaitPage(string web, string sElement, Int32 iTimeOut, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Negative delays throw here, outside the guarded block.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The int result goes back unchanged once the after-delay finishes.
                    var res = ChromeControl.WaitPage(sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.WaitPage(sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.WaitPage(sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.WaitPage(sElement, iTimeOut, option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    // Swallowed failures give 0, just like an unmatched handle below.
                    return 0;
                }
                throw;
            }

            // An unknown handle yields 0 with bContinueOnError true, or "Unknown Exception"
            // otherwise.
            if (bContinueOnError)
            {
                return 0;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Passes sURL, sFile, bSync and iTimeOut to the control's Download. Whether the call waits
        /// for the file depends on how the control treats bSync, and the after-delay starts only
        /// once the control returns.
        /// </summary>
        public void Download(string web, string sURL, string sFile, bool bSync, Int32 iTimeOut, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Parsed before dispatch, so bad delay values fail before any download begins.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // sFile is forwarded as given; no path checks happen in this method.
                    ChromeControl.Download(sURL, sFile, bSync, iTimeOut, option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.Download(sURL, sFile, bSync, iTimeOut, option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.Download(sURL, sFile, bSync, iTimeOut, option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.Download(sURL, sFile, bSync, iTimeOut, option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // Continuing on error hides a failed download; the caller gets no result to check.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the control's page source string, or null when a failure is swallowed or the
        /// handle is unknown under bContinueOnError.
        /// </summary>
        public string GetHTML(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // The waits apply even to read-only queries like this one.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // Each branch returns straight away, so later branches run only when earlier
                    // handles didn't match.
                    var res = ChromeControl.GetHTML(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.GetHTML(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.GetHTML(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.GetHTML(option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    // Null is returned here; if a control can also return null, the two cases look
                    // alike to the caller.
                    return null;
                }
                throw;
            }

            // Reached for an unmatched handle. It returns null or throws "Unknown Exception".
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Forwards to each control's GetURL with the same dispatch, delay and null-on-error rules
        /// as GetHTML.
        /// </summary>
        public string GetURL(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Delay settings and errors from them behave as in every other operation here.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The string from the control is returned as is after the after-delay.
                    var res = ChromeControl.GetURL(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.GetURL(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.GetURL(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.GetURL(option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    // A swallowed failure yields null.
                    return null;
                }
                throw;
            }

            // Only an unmatched handle reaches this point.
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Forwards to each control's GetTitle. A null result can mean a swallowed failure when
        /// bContinueOnError is true.
        /// </summary>
        public string GetTitle(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Invalid delay values throw before dispatch.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The title string is passed back unchanged after the after-delay.
                    var res = ChromeControl.GetTitle(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.GetTitle(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.GetTitle(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.GetTitle(option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    return null;
                }
                throw;
            }

            // An unknown handle gives null or "Unknown Exception".
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Forwards to each control's GetCookies and returns its string unchanged. The format is
        /// whatever the control produces.
        /// </summary>
        public string GetCookies(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Both waits come from the shared option JSON.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // Only option is passed, so any cookie filter has to be carried inside it.
                    var res = ChromeControl.GetCookies(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.GetCookies(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.GetCookies(option);
                    Delay(delayAfter);
                    return res;
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.GetCookies(option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    // A swallowed failure returns null.
                    return null;
                }
                throw;
            }

            // Reached only when web matched no handle.
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Passes the cookie string to the control's SetCookies without parsing it. Its expected
        /// format is therefore defined by the control, presumably matching what GetCookies returns.
        /// </summary>
        public void SetCookies(string web, string cookie, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // An error in the delay settings throws here even with bContinueOnError true.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // cookie and option are forwarded together; a control failure skips the
                    // after-delay.
                    ChromeControl.SetCookies(cookie, option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.SetCookies(cookie, option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.SetCookies(cookie, option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.SetCookies(cookie, option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // A failed cookie write is silent when continuing on error.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// path and rect are strings forwarded without parsing, so their formats and defaults are
        /// defined by the controls.
        /// </summary>
        public void ScreenShot(string web, string path, string rect, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Delays wrap the capture, so iDelayBefore can give the page time to settle before the
            // screenshot.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // The file at path is written, or not, entirely by the control.
                    ChromeControl.ScreenShot(path, rect, option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.ScreenShot(path, rect, option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.ScreenShot(path, rect, option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.ScreenShot(path, rect, option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // Continuing on error returns without the after-delay, and the caller can't tell
                // whether a file was produced.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the control's scroll string unchanged, or null on a swallowed failure or unknown
        /// handle when bContinueOnError is true.
        /// </summary>
        public string GetScroll(string web, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // The same before and after waits apply as elsewhere.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // Separate if blocks with returns give the same first-match dispatch as the
                    // else-if chains used in the void methods.
                    var res = ChromeControl.GetScroll(option);
                    Delay(delayAfter);
                    return res;
                }
                if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.GetScroll(option);
                    Delay(delayAfter);
                    return res;
                }
                if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.GetScroll(option);
                    Delay(delayAfter);
                    return res;
                }
                if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.GetScroll(option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    return null;
                }
                throw;
            }

            // An unmatched handle gives null or "Unknown Exception".
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        /// <summary>
        /// Passes the scroll string through unparsed. Its format is whatever the control accepts,
        /// with GetScroll's result as the visible counterpart.
        /// </summary>
        public void SetScroll(string web, string scroll, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // Delays are read before dispatch and throw outside the guarded block.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // A throw here skips the after-delay and goes to the catch.
                    ChromeControl.SetScroll(scroll, option);
                    Delay(delayAfter);
                }
                else if (web == firefoxins)
                {
                    Delay(delayBefore);
                    FirefoxControl.SetScroll(scroll, option);
                    Delay(delayAfter);
                }
                else if (web == ieins)
                {
                    Delay(delayBefore);
                    IExplorerControl.SetScroll(scroll, option);
                    Delay(delayAfter);
                }
                else if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    InternalBrowserControl.SetScroll(scroll, option);
                    Delay(delayAfter);
                }
            }
            catch (Exception e)
            {
                // Continuing on error leaves the scroll position unconfirmed, because there is no
                // result to check.
                if (bContinueOnError)
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Runs sScript through the control's RunJS and returns its string result. bSync is
        /// forwarded, and whether the call waits for the script is up to the control.
        /// </summary>
        public string RunJS(string web, string sScript, bool bSync, string option = null)
        {
            var bContinueOnError = false;
            try
            {
                var jsonObj = JObject.Parse(option);
                if (jsonObj != null && jsonObj.HasValues)
                {
                    bContinueOnError = jsonObj.Value<bool>("bContinueOnError");
                }
            }
            catch (Exception e)
            {

            }
            int delayBefore;
            int delayAfter;
            delayBefore = 0;
            delayAfter = 0;
            // The before-delay can let a page settle before the script runs.
            GetDelay(option, ref delayBefore, ref delayAfter);
            try
            {
                if (web == chromeins)
                {
                    Delay(delayBefore);
                    // sScript goes to the control exactly as given, with no escaping or checks in
                    // this method.
                    var res = ChromeControl.RunJS(sScript, bSync, option);
                    Delay(delayAfter);
                    return res;
                }
                if (web == firefoxins)
                {
                    Delay(delayBefore);
                    var res = FirefoxControl.RunJS(sScript, bSync, option);
                    Delay(delayAfter);
                    return res;
                }
                if (web == ieins)
                {
                    Delay(delayBefore);
                    var res = IExplorerControl.RunJS(sScript, bSync, option);
                    Delay(delayAfter);
                    return res;
                }
                if (web == internalbrowser)
                {
                    Delay(delayBefore);
                    var res = InternalBrowserControl.RunJS(sScript, bSync, option);
                    Delay(delayAfter);
                    return res;
                }
            }
            catch (Exception e)
            {
                if (bContinueOnError)
                {
                    // A script failure swallowed here returns null, the same as an unknown handle
                    // below.
                    return null;
                }
                throw;
            }

            // Reached only when web matched none of the four handles.
            if (bContinueOnError)
            {
                return null;
            }
            throw new Exception("Unknown Exception");
        }

        private static readonly object objectLock = new object();
        static System.Collections.Generic.List<WebObject> objectList = new System.Collections.Generic.List<WebObject>();

        /// <summary>
        /// Handle for type "chrome". Like the other three, it is a fresh random GUID string created
        /// when the type is initialized, unique per browser kind within a process but different on
        /// every run.
        /// </summary>
        private static string chromeins = Guid.NewGuid().ToString();
        /// <summary>
        /// Handle returned for type "ie" and matched to IExplorerControl.
        /// </summary>
        private static readonly string ieins = Guid.NewGuid().ToString();
        /// <summary>
        /// Handle returned for type "firefox" and matched to FirefoxControl.
        /// </summary>
        private static readonly string firefoxins = Guid.NewGuid().ToString();
        /// <summary>
        /// Handle returned for type "pelvenex" and matched to InternalBrowserControl.
        /// </summary>
        private static readonly string internalbrowser = Guid.NewGuid().ToString();
    }

}
