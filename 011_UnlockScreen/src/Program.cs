using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnlockScreen
{
	struct AutologinSettings
	{
		public string UserName;
		public string SecureData;
		public int LogOfforLock;
		public int Timeout;
	}

	class Program
	{
		[DllImport("kernel32.dll")]
		static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

		[DllImport("kernel32.dll")]
		static extern UInt32 WTSGetActiveConsoleSessionId();

		[DllImport("UBInput.dll")]
		static extern bool KeyboardButton(short VirtualKey, short Flags);

		static void Main(string[] args)
		{
			string user = "";
			string password = "";
			int delayTimeMilliseconds = 0;

			for (var i = 0; i < args.Length; i++)
			{
				if (args[i] == "-u")
				{
					i++;
					user = args[i];
				}
				else if (args[i] == "-p")
				{
					i++;
					password = args[i];
				}
				else if (args[i] == "-t")
				{
					i++;
					delayTimeMilliseconds = int.Parse(args[i]);
				}
				else
				{
					Console.WriteLine("unknow params.");
					return;
				}
			}

			if (string.IsNullOrWhiteSpace(user))
			{
				Console.WriteLine("user empty.");
				return;
			}

			string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "EltaRen", "AutoLogin");
			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}

			string filePath = $"{folderPath}\\{user.Substring(user.LastIndexOf('\\') + 1)}-Config.json";
			if (!File.Exists(filePath))
			{
				using (File.Create(filePath))
				{
				}
			}

			AutologinSettings autologinSettings = new AutologinSettings();
			autologinSettings.UserName = user;
			if (!string.IsNullOrEmpty(password))
			{
				autologinSettings.SecureData = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
			}
			autologinSettings.LogOfforLock = 0;  //锁屏模式
			autologinSettings.Timeout = 5;

			Console.WriteLine($"{delayTimeMilliseconds/1000}秒后解锁...");
			System.Threading.Thread.Sleep(delayTimeMilliseconds);

			string infoFilePath = getInfoFilePath();
			if (string.IsNullOrWhiteSpace(infoFilePath))
			{
				Console.WriteLine($"getInfoFilePath empty.");
				return;
			}
			try
			{
				createInfoJSON(infoFilePath, autologinSettings);
				performCtrlAltDel();
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
				deleteInfoJSON(infoFilePath);
				return;
			}
			System.Threading.Thread.Sleep(2000);

			int startTick = Environment.TickCount;
			while ((Environment.TickCount - startTick) / 1000 <= autologinSettings.Timeout)
			{
				if (!File.Exists(infoFilePath))
				{
					break;
				}
				System.Threading.Thread.Sleep(200);
			}

			System.Threading.Thread.Sleep(500);
			deleteInfoJSON(infoFilePath);
		}

		private static string getInfoFilePath()
		{
			uint sessionId = WTSGetActiveConsoleSessionId();
			return System.IO.Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
				"EltaRen", "AutoLogin", string.Format("{0}-Info.json", (int)sessionId));
		}

		private static void performCtrlAltDel()
		{
			short VK_DELETE = 0x2E;
			short VK_CONTROL = 0x11;
			short VK_ALT = 0x12;
			short KEYEVENTF_KEYDOWN = 0x0000;
			short KEYEVENTF_KEYUP = 0x0001;

			KeyboardButton(VK_ALT, KEYEVENTF_KEYDOWN);
			KeyboardButton(VK_CONTROL, KEYEVENTF_KEYDOWN);
			KeyboardButton(VK_DELETE, KEYEVENTF_KEYDOWN);
			KeyboardButton(VK_DELETE, KEYEVENTF_KEYUP);
			KeyboardButton(VK_ALT, KEYEVENTF_KEYUP);
			KeyboardButton(VK_CONTROL, KEYEVENTF_KEYUP);
		}



		private static void createInfoJSON(string infoFilePath, AutologinSettings autologinSettings)
		{
			try
			{
				Console.WriteLine(string.Format("Info Path : {0}", infoFilePath));
				JObject infoJObject = new JObject();

				string domain = getDomainFromUserName(autologinSettings);
				Console.WriteLine(string.Format("domain : {0}", domain));
				if (domain.Equals(string.Empty))
				{
					infoJObject["User"] = autologinSettings.UserName;
					domain = System.Environment.MachineName;
					Console.WriteLine(string.Format("domain1 : {0}", domain));
				}
				else
				{
					infoJObject["User"] = autologinSettings.UserName.Substring(autologinSettings.UserName.IndexOf(@"\", StringComparison.InvariantCulture) + 1);
				}

				infoJObject["Pass"] = GetEncryptedStringDataProtection(autologinSettings.SecureData);
				infoJObject["Domain"] = domain;
				infoJObject["SystemStatus"] = autologinSettings.LogOfforLock.ToString();
				string path = Path.GetDirectoryName(infoFilePath);
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				FileStream fileStream = new FileStream(infoFilePath, FileMode.OpenOrCreate, FileAccess.Write);
				StreamWriter streamWriter = new StreamWriter(fileStream);
				streamWriter.Write(JsonConvert.SerializeObject(infoJObject));
				streamWriter.Flush();
				streamWriter.Close();
				fileStream.Close();
				Console.WriteLine("Info.json created successfully.");
			}
			catch (Exception e)
			{
				Console.WriteLine(String.Format("Error while creating Info.xml : {0}{1}{2}", e.Message, Environment.NewLine, e.StackTrace));
			}
		}

		private static void deleteInfoJSON(string filePath)
		{
			if (string.IsNullOrEmpty(filePath))
			{
				Console.WriteLine("Empty file Path while DeleteInfoJSON.");
				return;
			}
			try
			{
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
					Console.WriteLine(Path.GetFileNameWithoutExtension(filePath) + " file deleted by Service. Credential Provider did not work.");
				}
			}
			catch
			{
				Console.WriteLine("Error occurred while deleting *-Info.json file.");
			}
		}

		private static string getDomainFromUserName(AutologinSettings autologinSettings)
		{
			var domainName = string.Empty;
			try
			{
				if (!string.Equals(autologinSettings.UserName, string.Empty) && (autologinSettings.UserName.Contains("\\")))
				{
					domainName = autologinSettings.UserName.Substring(0, autologinSettings.UserName.IndexOf(@"\", StringComparison.InvariantCulture));
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(String.Format("Exception : {0}", ex.Message));
			}
			return domainName;
		}



		private static JArray GetEncryptedStringDataProtection(string data)
		{
			var list = new JArray();
			if (!string.IsNullOrEmpty(data))
			{
				var encdata = Convert.FromBase64String(data);
				foreach (byte x in encdata)
				{
					list.Add(x);
				}
			}
			return list;
		}
	}
}
