/*
 * Reads optional settings for an API call from a JSON object string. The constructor parses the
 * string once. Each property then looks up its key each time it is read and returns a fixed
 * default when the key or the whole object is missing. Numeric options throw when the token has
 * the wrong JSON type, while enum-like options map unknown values to a default.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace UIRobotCore
{
    //API 扩展选项化参数封装类，根据实际接口要求解析json字符传参数
    public class OptionalArgs
    {
        /// <summary>
        /// Null when the option text could not be parsed; every property then returns its default.
        /// </summary>
        JObject _jOption;

        public OptionalArgs(string option)
        {
            try
            {
                // Any parse failure, such as text that is not a JSON object, is swallowed and
                // leaves no options.
                _jOption = JObject.Parse(option);
            }
            catch(Exception)
            {
                _jOption = null;
            }
        }

        public bool bContinueOnError
        {
            get
            {
                // True only when the key is present and its value converts to true; an absent key
                // or false gives false.
                if (_jOption != null && _jOption["bContinueOnError"] != null && (bool)_jOption["bContinueOnError"] == true)
                    return true;
                else
                    return false;
            }
        }

        public int iDelayAfter
        {
            get
            {
                if (_jOption != null && _jOption["iDelayAfter"] != null)
                {
                    // Only JSON integers and floats are accepted; a quoted number such as "100"
                    // throws. The default is 0.
                    if (_jOption["iDelayAfter"].Type != JTokenType.Float && _jOption["iDelayAfter"].Type != JTokenType.Integer)
                        throw new Exception("<iDelayAfter>Type Error ");
                    return (int)_jOption["iDelayAfter"];
                }
                else return 0;
            }
        }

        public int iDelayBefore
        {
            get
            {
                if (_jOption != null && _jOption["iDelayBefore"] != null)
                {
                    // Same type rule as iDelayAfter: numbers only, default 0.
                    if (_jOption["iDelayBefore"].Type != JTokenType.Float && _jOption["iDelayBefore"].Type != JTokenType.Integer)
                        throw new Exception("<iDelayBefore>Type Error");
                    return (int)_jOption["iDelayBefore"];
                }
                else return 0;
            }
        }

        public string sDisplayName
        {
            get
            {
                // A missing key gives an empty string rather than null.
                if (_jOption != null && _jOption["sDisplayName"] != null)
                    return (string)_jOption["sDisplayName"];
                else
                    return "";
            }
        }

        public int iCursorOffsetX
        {
            get
            {
                if (_jOption != null && _jOption["iCursorOffsetX"] != null)
                {
                    // Cursor offsets follow the delay rule: numbers only, default 0.
                    if (_jOption["iCursorOffsetX"].Type != JTokenType.Float && _jOption["iCursorOffsetX"].Type != JTokenType.Integer)
                        throw new Exception("<iCursorOffsetX>Type Error");
                    return (int)_jOption["iCursorOffsetX"];
                }
                else return 0;
            }
        }

        public int iCursorOffsetY
        {
            get
            {
                if (_jOption != null && _jOption["iCursorOffsetY"] != null)
                {
                    if (_jOption["iCursorOffsetY"].Type != JTokenType.Float && _jOption["iCursorOffsetY"].Type != JTokenType.Integer)
                        throw new Exception("<iCursorOffsetY>Type Error");
                    return (int)_jOption["iCursorOffsetY"];
                }
                else return 0;
            }
        }

        public Common.MouseCursorPosition sCursorPosition
        {
            get
            {
                // String values are matched exactly and case-sensitively; any other string, such
                // as "topleft", gives Center. A non-string token is converted to int and cast to
                // the enum, so 2 becomes enum value 2 with no range check.
                if(_jOption != null && _jOption["sCursorPosition"] != null) {
                    if(_jOption["sCursorPosition"].Type == JTokenType.String) {
                        string value = (string)_jOption["sCursorPosition"];
                        if(value.Equals("TopLeft"))
                            return Common.MouseCursorPosition.TopLeft;
                        if(value.Equals("TopRight"))
                            return Common.MouseCursorPosition.TopRight;
                        if(value.Equals("BottomLeft"))
                            return Common.MouseCursorPosition.BottomLeft;
                        if(value.Equals("BottomRight"))
                            return Common.MouseCursorPosition.BottomRight;
                        return Common.MouseCursorPosition.Center;
                    }
                    else {
                        return (Common.MouseCursorPosition)(int)_jOption["sCursorPosition"];
                    }
                }
                else
                    return Common.MouseCursorPosition.Center;
            }
        }

        public string sKeyModifiers
        {
            get
            {
                // Returns the token's ToString text; a missing key gives null rather than an empty
                // string.
                if (_jOption != null && _jOption["sKeyModifiers"] != null)
                   return _jOption["sKeyModifiers"].ToString();
                else 
                   return null;
            }
        }

        public Common.SimulateModel sSimulate
        {
            get
            {
                // Only the exact strings "uia" and "message" pick another mode; an absent key, a
                // non-string value or any other text gives Simulate.
                if(_jOption != null && _jOption["sSimulate"] != null && _jOption["sSimulate"].Type == JTokenType.String) {
                    string value = (string)_jOption["sSimulate"];
                    if(value.Equals("uia"))
                        return Common.SimulateModel.UIA;
                    if(value.Equals("message"))
                        return Common.SimulateModel.Message;
                }
                return Common.SimulateModel.Simulate;
            }
        }

        public bool bSetForeground
        {
            get
            {
                // Defaults to true, and only an explicit false turns it off.
                if (_jOption != null && _jOption["bSetForeground"] != null && (bool)_jOption["bSetForeground"] == false) 
                    return false;
                else 
                    return true;
            }
        }

        public JObject objNextLinkElement
        {
            get
            {
                if (_jOption != null && _jOption["objNextLinkElement"] != null)
                {
                    try
                    {
                        // A value that is not a JSON object fails the cast and comes back as null
                        // instead of throwing.
                        return (JObject)_jOption["objNextLinkElement"];
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                else return null;
            }
        }

        public int iMaxNumberOfPage
        {
            get
            {
                if (_jOption != null && _jOption["iMaxNumberOfPage"] != null)
                {
                    // Unlike the delay options, only a JSON integer is accepted, so 2.0 throws.
                    // The default is 1.
                    if (_jOption["iMaxNumberOfPage"].Type != JTokenType.Integer)
                        throw new Exception("<iMaxNumberOfPage>Type Error");
                    return (int)_jOption["iMaxNumberOfPage"];
                }
                else 
                    return 1;
            }
        }

        public int iMaxNumberOfResult
        {
            get
            {
                if (_jOption != null && _jOption["iMaxNumberOfResult"] != null)
                {
                    // Integer only; the default is -1.
                    if (_jOption["iMaxNumberOfResult"].Type != JTokenType.Integer)
                        throw new Exception("<iMaxNumberOfResult>Type Error");
                    return (int)_jOption["iMaxNumberOfResult"];
                }
                else 
                    return -1;
            }
        }

        public int iDelayBetweenMS
        {
            get
            {
                if (_jOption != null && _jOption["iDelayBetweenMS"] != null)
                {
                    // Accepts integers or floats; the default is 1000.
                    if (_jOption["iDelayBetweenMS"].Type != JTokenType.Float && _jOption["iDelayBetweenMS"].Type != JTokenType.Integer)
                        throw new Exception("<iDelayBetweenMS>Type Error");
                    return (int)_jOption["iDelayBetweenMS"];
                }
                else 
                    return 1000;
            }
        }

    }
}
