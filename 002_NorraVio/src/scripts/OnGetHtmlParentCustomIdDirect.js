// The element's parent element.
function OnGetHtmlParentCustomIdDirect(msg) {
    var el = elementOf(msg.customId);
    if (!el || !el.parentElement) return { retCode: 0 };
    return { retCode: 1, parentCustomId: customIdOf(el.parentElement, msg.tabId) };
}
