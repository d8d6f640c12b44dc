// The nearest ancestor a selector can name (one with attributes), else the parent.
function OnGetHtmlParentCustomId(msg) {
    var el = elementOf(msg.customId);
    if (!el || !el.parentElement) return { retCode: 0 };
    var parent = el.parentElement;
    while (parent.parentElement && !parent.attributes.length) parent = parent.parentElement;
    return { retCode: 1, parentCustomId: customIdOf(parent.attributes.length ? parent : el.parentElement, msg.tabId) };
}
