using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The desktop plug-ins as the script host creates them, on the stand-in desktop.</summary>
    [Collection("desktop")]
    public class PluginTests
    {
        const string Edit = "{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Edit\"}]}";
        const string Wrap = "{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"},{\"cls\":\"Button\",\"title\":\"Wrap\"}]}";
        const string Modes = "{\"wnd\":[{\"app\":\"calc\",\"cls\":\"CalcFrame\"},{\"cls\":\"ListBox\"}]}";
        const string NoDelay = "{\"iDelayBefore\":0,\"iDelayAfter\":0}";

        [Fact]
        public void UiElementReadsAndChangesControls()
        {
            StandInDesktop.Lay();
            var ui = new UiElement.UiElementAuto();
            Assert.True(ui.Exists(Edit));
            Assert.False(ui.Exists("{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Missing\"}]}"));

            ui.SetValue(Edit, "typed", NoDelay);
            Assert.Equal("typed", ui.GetValue(Edit, NoDelay));
            Assert.Equal("Text", ui.GetAttribute(Edit, "name", NoDelay));
            Assert.Equal("{\"x\":2,\"y\":30,\"width\":790,\"height\":400}", ui.GetRect(Edit, "parent", NoDelay).ToString());

            ui.SetCheck(Wrap, true, NoDelay);
            Assert.True(ui.GetCheck(Wrap, NoDelay));
            ui.SetSelect(Modes, "[\"Programmer\"]", "text", NoDelay);
            Assert.Equal("[\"Programmer\"]", ui.GetSelect(Modes, "text", NoDelay).ToString());
            Assert.Equal(3, JArray.Parse(ui.GetChildren(Modes, NoDelay).ToString()).Count);
            Assert.Equal("calc", (string)JObject.Parse(ui.GetAncestor(Modes, 1, NoDelay).ToString())["wnd"][0]["app"]);
        }

        [Fact]
        public void UiElementEmptySelectorFailsOrContinues()
        {
            StandInDesktop.Lay();
            var ui = new UiElement.UiElementAuto();
            Assert.Contains("Selector empty", Assert.ThrowsAny<Exception>(() => ui.GetValue("", "{\"bContinueOnError\":false}")).Message);
            Assert.Equal("", ui.GetValue("", "{\"bContinueOnError\":true}"));
        }

        [Fact]
        public void TextFindsAndClicksWordsOfAControl()
        {
            StandInDesktop.Lay();
            var text = new Text.TextAuto();
            Assert.Equal("hello world", text.Get(Edit, 1000, NoDelay));
            Assert.True(text.Exists(Edit, "world", "instr", 1, 1000, NoDelay));
            Assert.False(text.Exists(Edit, "planet", "instr", 1, 1000, NoDelay));
            text.Click(Edit, "world", "instr", 1, "left", "click", 1000, NoDelay);
            Assert.Contains("user32.SetCursorPos 622 250", StandInDesktop.EventLines());
            text.Hover(Edit, "hello", "instr", 1, 1000, NoDelay);
            Assert.Contains(StandInDesktop.EventLines(), e => e.StartsWith("user32.mouse_event 0x8001 "));
            Assert.Equal("Notepad", (string)JObject.Parse(text.Find(Edit, "world", "instr", 1, 1000, NoDelay).ToString())["wnd"][0]["cls"]);
        }

        [Fact]
        public void KeyboardTypesIntoElementsAndTheFocusedWindow()
        {
            StandInDesktop.Lay();
            var keyboard = new Keyboard.KeyboardAuto();
            keyboard.InputText(Edit, "ab", true, 0, 1000, NoDelay);
            keyboard.Press("Enter", "press", "[]", NoDelay);
            keyboard.PressKey(Edit, "Tab", 0, 1000, NoDelay);
            var keys = StandInDesktop.EventLines().Where(e => e.StartsWith("user32.SendInput key")).ToArray();
            Assert.Equal(new[] { "65 0x0", "65 0x2", "66 0x0", "66 0x2", "13 0x0", "13 0x2", "9 0x0", "9 0x2" },
                keys.Select(e => e.Substring(e.LastIndexOf(' ', e.Length - 5) + 1)).ToArray());
        }

        [Fact]
        public void KeyboardTypesSecretsMadeByTheEncryptor()
        {
            StandInDesktop.Lay();
            var keyboard = new Keyboard.KeyboardAuto();
            keyboard.InputPassword(UIRobotCoreTests.Encrypt("ab"), NoDelay);
            keyboard.InputPwd(Edit, UIRobotCoreTests.Encrypt("c", JObject.Parse(Edit)), false, 0, 1000, NoDelay);
            var keys = StandInDesktop.EventLines().Where(e => e.StartsWith("user32.SendInput key") && e.EndsWith("0x0")).ToArray();
            Assert.Equal(new[] { "65", "66", "67" }, keys.Select(e => e.Split(' ')[3]).ToArray());
            Assert.Contains("Password check error", Assert.ThrowsAny<Exception>(() => keyboard.InputPassword("not a secret", NoDelay)).Message);
        }

        [Fact]
        public void UiElementWaitsScrapsPagesAndShootsScreens()
        {
            StandInDesktop.Lay("grid.txt");
            var ui = new UiElement.UiElementAuto();
            const string grid = "{\"wnd\":[{\"app\":\"grid\",\"cls\":\"GridApp\"},{\"cls\":\"Grid\"}]}";
            ui.Wait(grid, "show", 1000, NoDelay);
            ui.Wait("{\"wnd\":[{\"app\":\"grid\",\"cls\":\"Popup\"}]}", "hide", 1000, NoDelay);

            // The plug-in takes Windows paths only (no '/'): a bare file name, in the working folder.
            string content = "content-" + Guid.NewGuid().ToString("N") + ".png", window = "window-" + Guid.NewGuid().ToString("N") + ".png";
            ui.ScreenShot(grid, content, "content", NoDelay);
            ui.ScreenShot(grid, window, "window", NoDelay);
            using (var contentImage = System.Drawing.Image.FromFile(content))
            using (var windowImage = System.Drawing.Image.FromFile(window))
            {
                Assert.Equal(new System.Drawing.Size(600, 300), contentImage.Size);
                Assert.Equal(new System.Drawing.Size(600, 400), windowImage.Size);
            }
            System.IO.File.Delete(content);
            System.IO.File.Delete(window);

            string rows = ui.DataScrap(grid, "{\"ExtractTable\":1,\"Columns\":[]}",
                "{\"objNextLinkElement\":{\"wnd\":[{\"app\":\"grid\",\"cls\":\"GridApp\"},{\"cls\":\"Button\",\"title\":\"Next\"}]},\"iMaxNumberOfPage\":2,\"iDelayBetweenMS\":0}").ToString();
            Assert.Equal(3, JArray.Parse(rows).Count);
        }


        [Fact]
        public void UiDetectionActsOnATargetWithinItsContext()
        {
            StandInDesktop.Lay();
            const string notepad = "{\"wnd\":[{\"app\":\"notepad\",\"cls\":\"Notepad\"}]}";
            const string edit = "{\"rect\":{\"x\":2,\"y\":30,\"width\":790,\"height\":400}}";
            var detection = new UiDetection.UiDetectionAuto();
            Assert.Equal("1.1.1.1", detection.Version());
            detection.Scope(notepad, "", Edit, edit, 1000, NoDelay);
            Assert.True(detection.Exists(notepad, edit));
            Assert.False(detection.Exists(notepad, "{\"rect\":{\"x\":900,\"y\":30,\"width\":10,\"height\":10}}"));
            Assert.Equal("hello world", detection.Get(notepad, edit, "OCR", 1000, NoDelay));

            detection.Hover(notepad, edit, 1000, NoDelay);
            detection.Click(notepad, edit, "left", "click", 1000, NoDelay);
            detection.InputText(notepad, edit, "ab", false, 0, 1000, NoDelay);
            string[] events = StandInDesktop.EventLines();
            Assert.Contains("user32.SetCursorPos 407 250", events);
            Assert.True(events.Count(e => e.StartsWith("user32.SendInput key")) >= 4, "the text typed, a key down and up a letter");

            var error = Assert.Throws<ArgumentException>(() => detection.Click(notepad, "", "left", "click", 1000, NoDelay));
            Assert.Equal("Exception in UiDetection.Click,Selector empty.", error.Message);
        }
    }
}
