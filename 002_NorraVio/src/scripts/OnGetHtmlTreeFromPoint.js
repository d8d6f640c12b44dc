// The element at a point of the screen and its ancestors up to the root, innermost first.
function OnGetHtmlTreeFromPoint(msg) {
    var found = OnGetHtmlFromPoint(msg);
    if (!found.retCode) return found;
    var tree = [];
    for (var el = elementOf(found.customId); el; el = el.parentElement)
        tree.push({ customId: customIdOf(el, msg.tabId), tagName: el.tagName.toLowerCase(), attrMap: attrMapOf(el) });
    return { retCode: 1, tree: tree };
}
