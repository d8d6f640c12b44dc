using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using WebSocketSharp;
using WebSocketSharp.Server;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using ServerPlugins;

namespace ServerPlugins
{
    class WSEncryptor : WebSocketBehavior
    {
        private string _domain = "awesome";//default domain
        public WSEncryptor()
        {
        }
        //sorted the object by key
        static private void SortedJson(JToken jsonIn, ref JToken jsonOut)
        {
            if (jsonIn.Type == JTokenType.Object)
            {
                jsonOut = new JObject();
                var properties = ((JObject)jsonIn).Properties().OrderBy(p => p.Name).ToList();
                foreach (var property in properties)
                {
                    JToken tmp = null;
                    SortedJson(property.Value, ref tmp);
                    ((JObject)jsonOut).Add(property.Name, tmp);
                }
            }
            else if (jsonIn.Type == JTokenType.Array)
            {
                jsonOut = new JArray();
                foreach (JToken obj in (JArray)jsonIn)
                {
                    JToken tmp = null;
                    SortedJson(obj, ref tmp);
                    ((JArray)jsonOut).Add(tmp);
                }
            }
            else
            {
                jsonOut = jsonIn;
            }
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            try
            {
                JObject jsonObj = JObject.Parse(e.Data);


                JToken jsonReqId = new JValue(0L);
                if (jsonObj["ReqId"] != null)
                    jsonReqId = jsonObj["ReqId"];
                string jsonMethod = (string)jsonObj["Method"];

                JObject jsonResult = new JObject();
                jsonResult["ReqId"] = jsonReqId;
                jsonResult["Method"] = jsonMethod;
                jsonResult["Status"] = 0;

                if (jsonMethod == "Encrypt")
                {
                    JArray jsonParams = (JArray)jsonObj["Param"];
                    if (!string.IsNullOrEmpty((string)jsonParams[0]))
                    {
                        byte[] key = new byte[24];
                        if (jsonParams.Count == 1)
                        {
                            StringBuilder sb = new StringBuilder(_domain);
                            sb.Append("_robot");
                            Encoding.UTF8.GetBytes(sb.ToString()).CopyTo(key, 0);
                        }
                        else if (jsonParams.Count == 2)
                        {
                            try
                            {
                                JObject selectObj = (JObject)jsonParams[1];
                                if (selectObj.ContainsKey("html"))
                                {
                                    JObject htmlObj = (JObject)selectObj["html"];
                                    htmlObj.Remove("title");
                                    htmlObj.Remove("url");
                                    selectObj["html"] = htmlObj;
                                }
                                JToken tmp = null;
                                SortedJson(selectObj, ref tmp);
                                string selector = JsonConvert.SerializeObject(tmp);
                                System.Console.WriteLine(selector);

                                byte[] utf8 = Encoding.UTF8.GetBytes(selector);
                                    
                                using (MD5 md5 = MD5.Create())
                                {
                                    byte[] result = md5.ComputeHash(utf8);
                                    if (result.Length <= key.Length)
                                    {
                                        Array.Copy(result, 0, key, 0, result.Length);
                                    }
                                    else
                                    {
                                        Array.Copy(result, 0, key, 0, key.Length);
                                    }
                                }
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        byte[] data = Encoding.UTF8.GetBytes((string)jsonParams[0]);
                        var rijn = new RijndaelManaged
                        {
                            Mode = CipherMode.ECB,
                            Padding = PaddingMode.PKCS7,
                            Key = key
                        };
                        ICryptoTransform encryptor = rijn.CreateEncryptor();
                        byte[] final = encryptor.TransformFinalBlock(data, 0, data.Length);
                        jsonResult["Value"] = Convert.ToBase64String(final, 0, final.Length);

                    }
                }

                Send(JsonConvert.SerializeObject(jsonResult));
            }
            catch(System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }
    }
}
