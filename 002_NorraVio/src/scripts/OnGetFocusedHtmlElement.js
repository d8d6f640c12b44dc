// The element that has the keyboard focus.
function OnGetFocusedHtmlElement(msg) {
    var el = document.activeElement;
    return el ? { retCode: 1, customId: customIdOf(el, msg.tabId) } : { retCode: 0 };
}
