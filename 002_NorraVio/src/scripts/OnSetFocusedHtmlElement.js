// Gives the element the keyboard focus.
function OnSetFocusedHtmlElement(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    el.focus();
    return { retCode: 1 };
}
