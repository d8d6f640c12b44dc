using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("desktop")]
    public class UIRobotCoreTests
    {
        /// <summary>Asks the deputy's /Encryptor (ServerPlugins) to encrypt the text, with a selector as second parameter if given.</summary>
        internal static string Encrypt(params JToken[] param)
        {
            using (var encryptor = DeputyHost.Shared.Connect("Encryptor"))
                return (string)encryptor.Ask(new JObject { ["ReqId"] = 1, ["Method"] = "Encrypt", ["Param"] = new JArray(param) })["Value"];
        }

        [Fact]
        public void SecretTextFromEncryptorIsDecrypted()
        {
            var robot = new UIRobotCore.UIRobot();
            Assert.Equal("pa55 wörd", robot.GetStringFromSecText(null, Encrypt("pa55 wörd")));

            // With a selector the key is the selector's own (sorted keys, html title/url left out).
            var selector = JObject.Parse("{\"wnd\":[{\"cls\":\"Edit\",\"app\":\"notepad\"}],\"html\":{\"url\":\"u\",\"tag\":\"INPUT\"}}");
            string secret = Encrypt("text for one field", (JObject)selector.DeepClone());
            Assert.Equal("text for one field", robot.GetStringFromSecText(selector.ToString(), secret));
            Assert.NotEqual("text for one field", SafeDecrypt(robot, null, secret));
        }

        [Fact]
        public void FindElementPicksTheNamedControlAmongLookAlikes()
        {
            StandInDesktop.Lay();
            var robot = new UIRobotCore.UIRobot();

            var cancel = robot.FindElement("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Button\",\"title\":\"Cancel\"}]}", 1000);
            Assert.Equal(103, cancel.GetValidHandle());
            Assert.Equal(100, cancel.GetMainHandle());

            // Control by UI Automation: its automation id as selectors carry it, encrypted.
            var edit = robot.FindElement("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"}],\"ctrl\":[{\"cid\":50004,\"aid\":\"" + Encrypt("edit1") + "\"}]}", 1000);
            Assert.Equal("hello world", edit.UiElementGetValue());

            // Control by MSAA: the second push button.
            var msaa = robot.FindElement("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"}],\"ctrl\":[{\"role\":\"pushbutton\",\"idx\":1}]}", 1000);
            Assert.Equal("{\"x\":120,\"y\":560,\"width\":80,\"height\":30}", msaa.UiElementGetRect("screen"));

            Assert.False(robot.UiElementExists("{\"wnd\":[{\"app\":\"calc\",\"cls\":\"Notepad\",\"title\":\"Untitled - Notepad\"}]}"));
            // A second-level window that no main window holds: the search ends (nothing found).
            Assert.True(System.Threading.Tasks.Task.Run(() => Assert.Null(robot.FindElement("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"NoSuch\"}]}", 1000))).Wait(60000));
            Assert.Null(robot.FindElement("not a selector", 0));
        }

        [Fact]
        public void ElementValueCheckAndClickReachTheDesktop()
        {
            StandInDesktop.Lay();
            var robot = new UIRobotCore.UIRobot();
            var edit = robot.FindElement("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Edit\"}]}", 1000);
            edit.UiElementSetValue("new text");
            Assert.Equal("new text", edit.UiElementGetValue());
            Assert.Equal("{\"x\":2,\"y\":30,\"width\":790,\"height\":400}", edit.UiElementGetRect("root"));

            var wrap = robot.FindElement("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Button\",\"title\":\"Wrap\"}]}", 1000);
            Assert.False(wrap.UiElementGetCheck());
            wrap.UiElementSetCheck(true);
            Assert.True(wrap.UiElementGetCheck());

            var cancel = robot.FindElement("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Button\",\"title\":\"Cancel\"}]}", 1000);
            cancel.MouseAction("left", "click", 1000, "{\"iDelayBefore\":0,\"iDelayAfter\":0}");
            var events = StandInDesktop.EventLines();
            Assert.Contains("user32.SetCursorPos 160 575", events);
            Assert.Contains(events, e => e.StartsWith("user32.SendInput mouse") && e.Contains(" 0x2 "));
            Assert.Contains(events, e => e.StartsWith("user32.SendInput mouse") && e.Contains(" 0x4 "));

            // By message, a press is a move and one button-down (WM_MOUSEMOVE, WM_LBUTTONDOWN).
            cancel.MouseAction("left", "down", 1000, "{\"iDelayBefore\":0,\"iDelayAfter\":0,\"sSimulate\":\"message\"}");
            Assert.Equal(new[] { "0x200", "0x201" }, Array.ConvertAll(Array.FindAll(StandInDesktop.EventLines(), e => e.StartsWith("user32.PostMessage")), e => e.Split(' ')[2]));
        }

        const string NoDelay = "{\"iDelayBefore\":0,\"iDelayAfter\":0}";

        [Fact]
        public void GlobalMouseMovesClicksDragsAndWheels()
        {
            StandInDesktop.Lay();
            var robot = new UIRobotCore.UIRobot();
            robot.MouseMove(300, 400, false, NoDelay);
            Assert.Equal("{\"x\":300,\"y\":400}", robot.MouseGetPos());
            robot.MouseMove(-100, 50, true, NoDelay);
            Assert.Equal("{\"x\":200,\"y\":450}", robot.MouseGetPos());

            robot.MouseWheel(2, "[\"Ctrl\"]", NoDelay);
            robot.MouseDrag(10, 20, 30, 40, "right", "[\"Shift\"]", NoDelay);
            Assert.Equal(new[] {
                "user32.SendInput key 17 17 0x0", "user32.mouse_event 0x800 0 0 120", "user32.mouse_event 0x800 0 0 120", "user32.SendInput key 17 17 0x2",
                "user32.SetCursorPos 10 20", "user32.SendInput key 16 16 0x0", "user32.mouse_event 0x8 0 0 0", "user32.mouse_event 0x8001 1025 2430 0",
                "user32.mouse_event 0x10 0 0 0", "user32.SendInput key 16 16 0x2",
            }, Array.FindAll(StandInDesktop.EventLines(), e => !e.StartsWith("user32.mouse_event 0x8001 ") || e.Contains(" 1025 ")));
        }

        [Fact]
        public void GlobalKeyboardPressesWithModifiersAndInputsText()
        {
            StandInDesktop.Lay();
            var robot = new UIRobotCore.UIRobot();
            robot.KeyboardPress(65, "press", "[\"Ctrl\",\"Shift\"]", NoDelay);
            robot.KeyboardInput("Ab", NoDelay);
            Assert.Equal(new[] { "17 0x0", "16 0x0", "65 0x0", "65 0x2", "17 0x2", "16 0x2", "16 0x0", "65 0x0", "65 0x2", "16 0x2", "66 0x0", "66 0x2" },
                Array.ConvertAll(StandInDesktop.EventLines(), e => e.Substring(e.LastIndexOf(' ', e.Length - 5) + 1)));
        }

        [Fact]
        public void DataScrapFollowsTheNextPageLink()
        {
            StandInDesktop.Lay("grid.txt");
            // Pages of one modification time, as a checkout may leave them.
            string desktop = Environment.GetEnvironmentVariable("STUB_DESKTOP");
            foreach (string page in new[] { "grid-page2.txt", "grid-page3.txt" })
                File.SetLastWriteTimeUtc(Path.Combine(Path.GetDirectoryName(desktop), page), File.GetLastWriteTimeUtc(desktop));
            var robot = new UIRobotCore.UIRobot();
            string rows = robot.UiElementDataScrap("{\"wnd\":[{\"app\":\"grid\",\"cls\":\"GridApp\"},{\"cls\":\"Grid\"}]}", "{\"ExtractTable\":1,\"Columns\":[]}",
                "{\"objNextLinkElement\":{\"wnd\":[{\"app\":\"grid\",\"cls\":\"GridApp\"},{\"cls\":\"Button\",\"title\":\"Next\"}]},\"iMaxNumberOfPage\":3,\"iDelayBetweenMS\":0}");
            Assert.Equal("[[\"apple\",\"3\"],[\"pear\",\"5\"],[\"plum\",\"7\"],[\"fig\",\"9\"]]", rows);
        }

        [Fact]
        public void ElementSelectionChildrenAncestorAndScreenShot()
        {
            StandInDesktop.Lay();
            var robot = new UIRobotCore.UIRobot();
            const string list = "{\"wnd\":[{\"app\":\"calc\",\"cls\":\"CalcFrame\"},{\"cls\":\"ListBox\"}]}";
            var modes = robot.FindElement(list, 1000);
            Assert.Equal("[\"Standard\"]", modes.UiElementGetSelect("text"));
            modes.UiElementSetSelect("[\"Scientific\",\"Programmer\"]", "text");
            Assert.Equal("[\"Scientific\",\"Programmer\"]", modes.UiElementGetSelect("text"));

            var children = JArray.Parse(modes.UiElementGetChildren());
            Assert.Equal(3, children.Count);
            Assert.Equal("Programmer", robot.FindElement(children[2].ToString(), 1000).UiElementGetAttribute("name"));
            var window = JObject.Parse(modes.UiElementGetAncestor(1));
            Assert.Equal("calc", (string)window["wnd"][0]["app"]);
            Assert.Single((JArray)window["wnd"]);

            string shot = Path.Combine(Path.GetDirectoryName(StandInDesktop.Events), "list.png");
            modes.UiElementScreenShot(shot, "content");
            using (var image = System.Drawing.Image.FromFile(shot))
                Assert.Equal(new System.Drawing.Size(200, 100), image.Size);

            Assert.Equal(2, robot.UiElementFindAll("[" + list + ",{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"}]}]").Length);
            Assert.Equal("Calculator", robot.UiElementFromHandle(500).UiElementGetAttribute("name"));
        }

        [Fact]
        public void WaitTextAndInputOnAnElement()
        {
            StandInDesktop.Lay();
            var robot = new UIRobotCore.UIRobot();
            const string editSelector = "{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Edit\"}]}";
            const string absent = "{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Static\"}]}";
            robot.UiElementWait(editSelector, "show", 1000);
            robot.UiElementWait(absent, "hide", 1000);
            Assert.Equal("Wait timeout.", Assert.Throws<Exception>(() => robot.UiElementWait(absent, "show", 1000)).Message);

            var edit = robot.FindElement(editSelector, 1000);
            Assert.Equal("hello world", edit.TextGet(1000, NoDelay));
            Assert.True(edit.TextExists("world", "instr", 1, 1000, NoDelay));
            Assert.False(edit.TextExists("world", "instr", 2, 1000, NoDelay));
            edit.TextClick("world", "instr", 1, "left", "click", 1000, NoDelay);
            // The run's width shared by its 11 characters: "world" stands at 6..11 of 790 pixels from x 12.
            Assert.Contains("user32.SetCursorPos 622 250", StandInDesktop.EventLines());

            edit.KeyboardInputText("xy", true, 0, 1000, NoDelay);
            var events = StandInDesktop.EventLines();
            Assert.Contains("uia.SetValue 101 ", events);
            Assert.Contains("user32.SendInput key 88 88 0x0", events);
            Assert.Contains("user32.SendInput key 89 89 0x2", events);
        }

        static string SafeDecrypt(UIRobotCore.UIRobot robot, string selector, string secret)
        {
            try { return robot.GetStringFromSecText(selector, secret); }
            catch (Exception) { return null; }
        }
    }
}
