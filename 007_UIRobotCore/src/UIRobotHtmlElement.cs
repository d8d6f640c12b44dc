using System;
using System.Windows.Automation;

namespace UIRobotCore
{
    /// <summary>
    /// An element inside an "Internet Explorer_Server" window, named by the selector's html part.
    /// Its actions go through the UI Automation element of that window, as for any control.
    /// </summary>
    public class UIRobotHtmlElement : UIRobotElement
    {
        private readonly string _selector;

        public UIRobotHtmlElement(AutomationElement element, string selector) : base(element)
        {
            _selector = selector;
        }

        public override string GetSelector() => _selector;
    }
}
