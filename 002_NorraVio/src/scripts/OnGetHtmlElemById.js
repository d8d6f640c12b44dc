// The index-th (from 1) element below parentCustomId (the page when "") with the tag and attributes
// asked for; no tag and css-selector "HTML" name the page's root.
function OnGetHtmlElemById(msg) {
    var root = elementOf(msg.parentCustomId);
    if (!root) return { retCode: 0 };
    var found = findElements(msg.parentCustomId ? root : document, msg.tagName, msg.attrMap);
    var el = found[Math.max(msg.index || 1, 1) - 1];
    return el ? { retCode: 1, customId: customIdOf(el, msg.tabId) } : { retCode: 0 };
}
