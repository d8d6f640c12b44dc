/*
 * Turns browser and page operations (tabs, navigation, element lookup, attributes, values, focus,
 * clicks, selections, text and data extraction, script injection) into JSON commands and sends
 * each one through the shared InternalBrowserMessageClient pipe instance via ExecuteCommand. Every
 * public method follows one pattern: it builds a JObject whose commandName names the operation,
 * sets a local to a default result, passes a success lambda that copies fields from the response
 * into that local, and returns the local. Most methods pass element ids through GetCustomId before
 * sending, and again on ids read back, so only a bare id crosses the pipe. The class has no
 * fields, so calls are independent and need no set-up order. Failures in ExecuteCommand are logged
 * and not rethrown by default, so callers must treat the defaults (-1, "", null, an empty array)
 * as the failure signal.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;

using BrowserIoServerPipe;
namespace PelveNex
{
    /// <summary>
    /// Stateless wrapper; every method can be called on any instance in any order, because all
    /// request data goes through the singleton pipe returned by
    /// InternalBrowserMessageClient.ClientPipeInst().
    /// </summary>
    class Utility
    {      
        /// <summary>
        /// Asks for the rectangle of the element under a screen point inside the title area and
        /// returns its id through cusid; if the handler never runs, cusid is "" and the rectangle
        /// is built from a fresh HtmlRect.
        /// </summary>
        public Rect RectFromPointInTitle(int screenX, int screenY, int clientRectLeft, int clientRectTop, int pageRenderOfX, int pageRenderOfY, out string cusid)
        {
            HtmlRect htmlRect = new HtmlRect();
            // The point is made relative to the client area before sending: screenX 500 with
            // clientRectLeft 120 gives x 380, and screenY 300 with clientRectTop 80 gives y 220.
            var command = new JObject()
            {
                ["commandName"] = "RectFromPointInTitle",
                ["ubtitle"] = true,
                ["x"] = screenX - clientRectLeft,
                ["y"] = screenY - clientRectTop,
                ["pageRenderOfX"] = pageRenderOfX,
                ["pageRenderOfY"] = pageRenderOfY
            };
            string htmlId = "";
            ExecuteCommand(command, (result) =>
            {
                // Only the four edges are read; width and height for the returned Rect come from
                // HtmlRect's own Width and Height.
                htmlRect.Left = result.Value<int>("left");
                htmlRect.Top = result.Value<int>("top");
                htmlRect.Right = result.Value<int>("right");
                htmlRect.Bottom = result.Value<int>("bottom");
                htmlId = result.Value<string>("htmlId");
                return;
            });
            // Copied out after ExecuteCommand because an out parameter cannot be assigned inside a
            // lambda; the captured local is the bridge.
            cusid = htmlId;
            // System.Windows.Rect throws ArgumentException for a negative width or height, so
            // edges reported with right < left or bottom < top surface here.
            return new Rect(htmlRect.Left, htmlRect.Top, htmlRect.Width, htmlRect.Height);
        }

        /// <summary>
        /// Looks up a rectangle by an id already held by the receiver rather than by point; the
        /// window origin is sent as given, with no subtraction done here, and only the rectangle is
        /// returned.
        /// </summary>
        public Rect RectFromCacheIdInTitle(string cusid, int windowLeft, int windowTop, int pageRenderOfX, int pageRenderOfY)
        {
            HtmlRect htmlRect = new HtmlRect();
            var command = new JObject()
            {
                ["commandName"] = "RectFromCacheIdInTitle",
                ["ubtitle"] = true,
                ["htmlId"] = cusid,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["pageRenderOfX"] = pageRenderOfX,
                ["pageRenderOfY"] = pageRenderOfY
            };
            string htmlId = "";
            ExecuteCommand(command, (result) =>
            {
                htmlRect.Left = result.Value<int>("left");
                htmlRect.Top = result.Value<int>("top");
                htmlRect.Right = result.Value<int>("right");
                htmlRect.Bottom = result.Value<int>("bottom");
                htmlId = result.Value<string>("htmlId");
                return;
            });
            return new Rect(htmlRect.Left, htmlRect.Top, htmlRect.Width, htmlRect.Height);
        }

        public string TitleCustIdFromPoint(int x, int y)
        {
            return "";
        }


        /// <summary>
        /// Any exception from getting the pipe or sending the command is logged here and, unless
        /// exceptionOnError is set, not rethrown, so every caller must handle the default it set
        /// beforehand.
        /// </summary>
        public void ExecuteCommand(JObject jCommand, Action<JObject> successHandler, Action<JObject> failHandler = null, bool exceptionOnError = false)
        {
            try
            {
                InternalBrowserMessageClient.ClientPipeInst().ExecuteCommand(jCommand, successHandler, failHandler, exceptionOnError);
            }
            catch (Exception ex)
            {
                Logger.Instance.E("ExecuteCommand ", " ExecuteCommand error " + ex.Message);
                // A bare throw keeps the original stack trace; with the default false, the
                // caller's pre-set default value is what it gets back.
                if (exceptionOnError) throw;
            }
        }

        /// <summary>
        /// windowHandle is sent unchanged, including the default -1; the method returns -1 when no
        /// success response sets tabId.
        /// </summary>
        public int GetActiveTabId(int windowHandle = -1)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetActiveTabId",
                ["handle"] = windowHandle
            };
            int tabId = -1;
            ExecuteCommand(command, (result) =>
            {
                tabId = result.Value<int>("tabId");
            });
            return tabId;
        }

        /// <summary>
        /// Maps a tab to its window; -1 is returned when no success response arrives.
        /// </summary>
        public int GetWindowIdForTabId(int tabId)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetWindowIdForTabId",
                ["tabId"] = tabId
            };
            int windowId = -1;
            ExecuteCommand(command, (result) =>
            {
                windowId = result.Value<int>("windowId");
            });
            return windowId;
        }

        /// <summary>
        /// Normalises an element id to its bare part. Examples: null or "  " gives ""; "42" and
        /// "-5" are returned unchanged because they parse as int; "row|17" gives "17"; "|17" gives
        /// "" because the pipe is at index 0; "a|b|c" gives "" because it splits into three parts;
        /// "abc" gives "".
        /// </summary>
        private string GetCustomId(string customId)
        {
            if (string.IsNullOrWhiteSpace(customId))
            {
                return string.Empty;
            }

            int number;
            if (int.TryParse(customId, out number))
            {
                return customId;
            }

            // The test is > 0, not >= 0, so an id that starts with the separator is rejected
            // rather than split.
            if (customId.IndexOf("|") > 0)
            {
                string[] arrLabelRow = customId.Split(new char[] { '|' });
                // Exactly one separator is required; the part after it becomes the id.
                if (arrLabelRow.Length == 2)
                {
                    return arrLabelRow[1];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Sends the raw screen point with the window origin and page render offsets; note the
        /// offsets go out under the keys pageRenderOfsX/Y, not the pageRenderOfX/Y keys used by the
        /// title methods.
        /// </summary>
        public string GetHtmlFromPoint(int windowId, int screenX, int screenY, int windowLeft, int windowTop, int pageRenderOfX, int pageRenderOfY)
        {
            var command = new JObject()
            {
                ["windowId"] = windowId,
                ["commandName"] = "GetHtmlFromPoint",
                ["screenX"] = screenX,
                ["screenY"] = screenY,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["pageRenderOfsX"] = pageRenderOfX,
                ["pageRenderOfsY"] = pageRenderOfY
            };
            string customId = "";
            ExecuteCommand(command, (result) =>
            {
                customId = result.Value<string>("customId");
            });
            // Normalised on the way back, so an id of the form "label|id" returns just "id", and
            // an empty or null result returns "".
            return GetCustomId(customId);
        }

        /// <summary>
        /// Unlike the title methods, this returns the HtmlRect itself, and an unanswered call
        /// yields a default HtmlRect rather than throwing.
        /// </summary>
        public HtmlRect GetHtmlRectangle(int tabId, string customId, int useClientCoordinates
            , int scrollIntoView, int pageRenderOfsX, int pageRenderOfsY)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetHtmlRectangle",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["useClientCoordinates"] = useClientCoordinates,
                ["scrollIntoView"] = scrollIntoView,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY
            };
            HtmlRect rect = new HtmlRect();
            ExecuteCommand(command, (result) =>
            {
                rect.Left = result.Value<int>("left");
                rect.Top = result.Value<int>("top");
                rect.Right = result.Value<int>("right");
                rect.Bottom = result.Value<int>("bottom");
            });
            return rect;
        }
        /// <summary>
        /// position is sent as the tab index and activeTab as the active flag; -1 is returned when
        /// no tabId comes back.
        /// </summary>
        public int CreateTab(string url, bool activeTab = true, int position = 0)
        {
            string httpUrl = url;
            if (!httpUrl.StartsWith("http://") && !httpUrl.StartsWith("https://"))
            {
                httpUrl = "http://" + httpUrl;
            }

            var command = new JObject()
            {
                ["commandName"] = "CreateTab",
                ["url"] = httpUrl,
                ["active"] = activeTab,
                ["index"] = position
            };
            int tabId = -1;
            ExecuteCommand(command, (result) =>
            {
                tabId = result.Value<int>("tabId");
            });
            return tabId;
        }

        /// <summary>
        /// Returns the tabId the response reports, or the tabId passed in if no success response
        /// overwrites the parameter.
        /// </summary>
        public int UpdateTab(int tabId, string url, bool activeTab)
        {
            string httpUrl = url;
            if (!httpUrl.StartsWith("http://") && !httpUrl.StartsWith("https://"))
            {
                httpUrl = "http://" + httpUrl;
            }

            var command = new JObject()
            {
                ["commandName"] = "UpdateTab",
                ["tabId"] = tabId,
                ["url"] = httpUrl,
                ["active"] = activeTab
            };
            ExecuteCommand(command, (result) =>
            {
                tabId = result.Value<int>("tabId");
            });
            return tabId;
        }

        /// <summary>
        /// The lambda is empty because the command has no result; failures only show up in the log
        /// written by ExecuteCommand.
        /// </summary>
        public void CloseTab(int tabId)
        {
            var command = new JObject()
            {
                ["commandName"] = "CloseTab",
                ["tabId"] = tabId
            };
            ExecuteCommand(command, (result) =>
            {
                //closed, no output
            });
        }

        /// <summary>
        /// Returns the ids of tabs matching urlPattern, or an empty array when no success response
        /// arrives; the response is expected to carry a tabs array convertible to int[].
        /// </summary>
        public int[] QueryTab(string urlPattern)
        {
            var command = new JObject()
            {
                ["commandName"] = "QueryTab",
                ["url"] = urlPattern
            };
            int[] tabs = new int[0];
            ExecuteCommand(command, (result) =>
            {
                tabs = result["tabs"].ToObject<int[]>();
            });
            return tabs;
        }

        public string GetHtmlAttribute(int tabId, string customId, string attrName)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetHtmlAttribute",
                ["tabId"] = tabId,
                ["attrName"] = attrName,
                ["customId"] = GetCustomId(customId)
            };
            string attrValue = "";
            ExecuteCommand(command, (result) =>
            {
                attrValue = result.Value<string>("attrValue");
            });
            return attrValue;
        }

        /// <summary>
        /// The response is returned with its bookkeeping keys removed, leaving only the element's
        /// identifying fields; GetHtmlElemById takes this object back as its command.
        /// </summary>
        public JObject GetHtmlIdInfo(int tabId, string customId, int computeIndex = 1, string parentId = "")
        {
            var command = new JObject()
            {
                ["commandName"] = "GetHtmlIdInfo",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["computeIndex"] = computeIndex,
                ["parentId"] = parentId
            };
            JObject idInfo = null;
            ExecuteCommand(command, (result) =>
            {
                // Removing these keys means the object no longer carries the previous response's
                // status, command name or uuid when it is reused as a new command.
                result.Remove("retCode");
                result.Remove("commandName");
                result.Remove("uuid");
                idInfo = result;
            });
            return idInfo;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a negative tabId and ArgumentNullException for a
        /// null idInfo before anything is sent.
        /// </summary>
        public string GetHtmlElemById(int tabId, JObject idInfo, string parentCustomId = "")
        {
            if (tabId < 0)
            {
                throw new System.ArgumentOutOfRangeException("tabId");
            }
            if (idInfo == null)
            {
                throw new System.ArgumentNullException("idInfo");
            }

            // command is the caller's JObject, not a copy, so commandName, tabId and
            // parentCustomId are written into idInfo itself and stay there after the call.
            var command = idInfo;
            command["commandName"] = "GetHtmlElemById";
            command["tabId"] = tabId;
            command["parentCustomId"] = parentCustomId;
            string outCustomId = "";
            ExecuteCommand(command, (result) =>
            {
                outCustomId = result.Value<string>("customId");
            });
            return GetCustomId(outCustomId);
        }

        /// <summary>
        /// getFullText defaults to 1 and is sent as an int flag; "" is returned when no success
        /// response arrives.
        /// </summary>
        public string GetHtmlValue(int tabId, string customId, int getFullText = 1)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetHtmlValue",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["getFullText"] = getFullText
            };
            string text = "";
            ExecuteCommand(command, (result) =>
            {
                text = result.Value<string>("value");
            });
            return text;
        }

        /// <summary>
        /// customId and jsCode are sent exactly as given, without GetCustomId, so a "label|id"
        /// string reaches the receiver unchanged; input may be null.
        /// </summary>
        public object InjectAndRunJs(int tabId, string customId, string jsCode, JToken input = null)
        {
            var command = new JObject()
            {
                ["commandName"] = "InjectAndRunJs",
                ["tabId"] = tabId,
                ["customId"] = customId, //no process
                ["jsCode"] = jsCode, //no process
                ["input"] = input
            };
            object output = null;
            ExecuteCommand(command, (result) =>
            {

                // A retCode of 0 is only logged with the command name; execution continues to the
                // script-error check.
                int retCode = result.Value<int>("retCode");
                // Handle retCode==0 situation.
                if (retCode == 0)
                {
                    Logger.Instance.E("ExecuteCommand", " command retCodeIs 0" + command["commandName"]);
                }
                int isScriptErr = result.Value<int>("isScriptErr");
                // When isScriptErr is 1, the result field holds the error text, and it is raised
                // as an Exception; if that exception propagates out of the pipe call, the catch in
                // ExecuteCommand logs it and rethrows only when exceptionOnError is set, which it
                // is not here.
                if (isScriptErr == 1)
                {
                    string error = result.Value<string>("result");
                    throw new Exception("Script error: " + error);
                }
                // output stays null when the response has no result key; otherwise it is the
                // JToken from the response, returned as object.
                if (result.ContainsKey("result"))
                {
                    output = result["result"];
                }
            });
            return output;
        }

        /// <summary>
        /// Only back, reload and forward are accepted, compared case-insensitively; an empty or
        /// whitespace command throws ArgumentNullException, and any other word throws Exception
        /// without sending anything.
        /// </summary>
        public void NavigationCommand(int tabId, string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new System.ArgumentNullException("command");
            }
            // ToLower is used only for the check; the command is sent with the caller's original
            // casing, so "Back" goes out as "Back".
            if (new string[] { "back", "reload", "forward" }.Contains(command.ToLower()))
            {
                var jCommand = new JObject()
                {
                    ["commandName"] = "NavigationCommand",
                    ["tabId"] = tabId,
                    ["command"] = command
                };
                ExecuteCommand(jCommand, (result) =>
                {
                    //no output
                });
            }
            else
            {
                throw new Exception(string.Format("Navigation command does not support {0}", command));
            }

        }


        /// <summary>
        /// Writes one attribute on the element; the result is ignored, so success is not reported
        /// back.
        /// </summary>
        public void SetHtmlAttribute(int tabId, string customId, string attrName, string attrValue)
        {
            var command = new JObject()
            {
                ["commandName"] = "SetHtmlAttribute",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["attrName"] = attrName,
                ["attrValue"] = attrValue
            };

            ExecuteCommand(command, (result) =>
            {
                //no output
            });
        }
        /// <summary>
        /// Get Focused Html Element
        /// </summary>
        public string GetFocusedHtmlElement(int tabId)
        {
            // The returned id is passed through GetCustomId, so a "label|id" result yields "id"
            // and a missing one yields "".
            var command = new JObject()
            {
                ["commandName"] = "GetFocusedHtmlElement",
                ["tabId"] = tabId
            };
            string customId = "";
            ExecuteCommand(command, (result) =>
            {
                customId = result.Value<string>("customId");
            });
            return GetCustomId(customId);
        }
        /// <summary>
        /// Moves focus to the element; there is no result.
        /// </summary>
        public void SetFocusedHtmlElement(int tabId, string customId)
        {
            var command = new JObject()
            {
                ["commandName"] = "SetFocusedHtmlElement",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId)
            };
            ExecuteCommand(command, (result) =>
            {
                //no output
            });
        }

        /// <summary>
        /// getAllItems and itemsToSelect are passed through as given; a null itemsToSelect is sent
        /// as a JSON null.
        /// </summary>
        public JArray HtmlSelectedItems(int tabId, string customId, int getAllItems = 0, JArray itemsToSelect = null)
        {
            var command = new JObject()
            {
                ["commandName"] = "HtmlSelectedItems",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["getAllItems"] = getAllItems,
                ["itemsToSelect"] = itemsToSelect
            };
            JArray selectedItems = new JArray();
            ExecuteCommand(command, (result) =>
            {
                // retCode 2 and 3 are turned into exceptions named SELECT_NOT_SUPPORTED and
                // SELECT_ITEMS_NOT_FOUND; any other code goes on to read selectedItems.
                int retCode = result.Value<int>("retCode");
                if (retCode == 2)
                {
                    throw new Exception("SELECT_NOT_SUPPORTED");
                }

                if (retCode == 3)
                {
                    throw new Exception("SELECT_ITEMS_NOT_FOUND");
                }

                selectedItems = result.Value<JArray>("selectedItems");
            });
            return selectedItems;
        }

        /// <summary>
        /// Sent under the command name ClickHtmlElem; x and y default to -1 and are sent as-is, and
        /// flags is passed through unchanged.
        /// </summary>
        public void ClickElement(int tabId, string customId, int windowLeft, int windowTop, int flags, int x = -1, int y = -1)
        {
            var command = new JObject()
            {
                ["commandName"] = "ClickHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["x"] = x,
                ["y"] = y,
                ["flags"] = flags
            };
            ExecuteCommand(command, (result) =>
            {
                //no output
            });
        }

        /// <summary>
        /// doCheck is an int flag sent unchanged; the window origin defaults to 0,0.
        /// </summary>
        public void CheckHtmlElem(int tabId, string customId, int doCheck, int windowLeft = 0, int windowTop = 0)
        {
            var command = new JObject()
            {
                ["commandName"] = "CheckHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["doCheck"] = doCheck,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop
            };
            ExecuteCommand(command, (result) =>
            {
                //no output
            });
        }

        /// <summary>
        /// Returns the element's index, relative to parentId and filtered by attrMap when given, or
        /// -1 when no success response arrives.
        /// </summary>
        public int GetHtmlIndex(int tabId, string customId, string parentId = "", JObject attrMap = null)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetHtmlIndex",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["parentId"] = parentId,
                ["attrMap"] = attrMap
            };
            int index = -1;
            ExecuteCommand(command, (result) =>
            {
                index = result.Value<int>("index");
            });
            return index;
        }

        /// <summary>
        /// Returns a parent id only when the response has the "label|id" form: "div|12" gives "12",
        /// while a bare "12" gives "".
        /// </summary>
        public string GetHtmlParentCustomId(int tabId, string customId)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetHtmlParentCustomId",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId)
            };
            string parentId = "";
            ExecuteCommand(command, (result) =>
            {
                parentId = result.Value<string>("parentCustomId");
            });
            if (parentId.IndexOf("|") > 0)
            {
                return GetCustomId(parentId);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the whole response object unfiltered, status keys included, or null when no
        /// success response arrives.
        /// </summary>
        public JObject GetTextFromScreenRect(int tabId, int windowId, int windowLeft, int windowTop
            , int left, int top, int width, int height, int pageRenderOfsX, int pageRenderOfsY)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetTextFromScreenRect",
                ["tabId"] = tabId,
                ["windowId"] = windowId,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["left"] = left,
                ["top"] = top,
                ["width"] = width,
                ["height"] = height,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY
            };
            JObject outResult = null;
            ExecuteCommand(command, (result) =>
            {
                outResult = result;
            });
            return outResult;
        }

        /// <summary>
        /// customId is sent raw here, without GetCustomId; callers must pass the form the receiver
        /// expects.
        /// </summary>
        public JObject GetElementTextInfoEx(int tabId, string customId, int windowLeft
            , int windowTop, int pageRenderOfsX, int pageRenderOfsY)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetElementTextInfoEx",
                ["tabId"] = tabId,
                ["customId"] = customId,
                ["windowLeft"] = windowLeft,
                ["windowTop"] = windowTop,
                ["pageRenderOfsX"] = pageRenderOfsX,
                ["pageRenderOfsY"] = pageRenderOfsY
            };
            JObject outResult = null;
            ExecuteCommand(command, (result) =>
            {
                outResult = result;
            });
            return outResult;
        }

        /// <summary>
        /// Both ids are normalised with GetCustomId; the response is returned with only retCode
        /// removed.
        /// </summary>
        public JObject FindExtractPattern(int tabId, string customId1, string customId2)
        {
            var command = new JObject()
            {
                ["commandName"] = "FindExtractPattern",
                ["tabId"] = tabId,
                ["customId1"] = GetCustomId(customId1),
                ["customId2"] = GetCustomId(customId2)
            };
            JObject outResult = null;
            ExecuteCommand(command, (result) =>
            {
                outResult = result;
                outResult.Remove("retCode");
            });
            return outResult;
        }

        /// <summary>
        /// columns is forwarded as given and extractTable is an int flag; retCode is removed from
        /// the returned object as in FindExtractPattern.
        /// </summary>
        public JObject ExtractDataByPattern(int tabId, string customId, int extractTable, JArray columns)
        {
            var command = new JObject()
            {
                ["commandName"] = "ExtractDataByPattern",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["extractTable"] = extractTable,
                ["columns"] = columns
            };
            JObject outResult = null;
            ExecuteCommand(command, (result) =>
            {
                outResult = result;
                outResult.Remove("retCode");
            });
            return outResult;
        }

        /// <summary>
        /// append chooses between adding to and replacing the element's text; there is no result.
        /// </summary>
        public void WriteTextHtmlElem(int tabId, string customId, string text, bool append)
        {
            var command = new JObject()
            {
                ["commandName"] = "WriteTextHtmlElem",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId),
                ["text"] = text,
                ["append"] = append
            };
            ExecuteCommand(command, (result) =>
            {
                //no output
            });

        }

        /// <summary>
        /// Returns only the htmlAttributes object from the response; the explicit JObject cast
        /// throws InvalidCastException if that value is another token type, and null is returned
        /// when no success response arrives.
        /// </summary>
        public JObject GetHtmlAttrValuesList(int tabId, string customId)
        {
            var command = new JObject()
            {
                ["commandName"] = "GetHtmlAttrValuesList",
                ["tabId"] = tabId,
                ["customId"] = GetCustomId(customId)
            };
            JObject outResult = null;
            ExecuteCommand(command, (result) =>
            {
                outResult = (JObject)result["htmlAttributes"];
            });
            return outResult;
        }

    }
}
