// The element's place (from 1) among the elements below parentId with its tag and attrMap.
function OnGetHtmlIndex(msg) {
    var el = elementOf(msg.customId);
    var root = msg.parentId ? elementOf(msg.parentId) : document;
    if (!el || !root) return { retCode: 0 };
    var index = findElements(root, el.tagName, msg.attrMap || attrMapOf(el)).indexOf(el) + 1;
    return index > 0 ? { retCode: 1, index: index } : { retCode: 0 };
}
