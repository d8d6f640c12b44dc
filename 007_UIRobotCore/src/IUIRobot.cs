namespace UIRobotCore
{
    /// <summary>
    /// Members of <see cref="UIRobot"/> that the other parts call (EltaRen UiElement, KeyBox, Text,
    /// Keyboard). Signatures and default values match UIRobot.
    /// </summary>
    public interface IUIRobot
    {
        IUIRobotElement FindElement(string sSelector, int iTimeout = 10000);

        bool UiElementExists(string objUiElement, string dictOption = null);

        void UiElementWait(string objUiElement, string sMode = "show", int timeOut = 1000, string dictOption = null);

        string UiElementDataScrap(string objUiElement, string objExtractMetaData, string dictOption = null);

        void KeyboardPress(int iKeyCode, string sAction = "press", string sKeyModifiers = null, string strOption = null);

        void KeyboardInput(string sText, string sOption = null);

        string GetStringFromSecText(string szSelector, string sSecText);
    }
}
