// What finds the element again (GetHtmlElemById): tag, attributes and, when asked, its index among
// the elements below parentId that have them.
function OnGetHtmlIdInfo(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var info = { retCode: 1, tagName: el.tagName.toLowerCase(), attrMap: attrMapOf(el), index: 1 };
    if (msg.computeIndex) info.index = OnGetHtmlIndex({ customId: msg.customId, parentId: msg.parentId, attrMap: info.attrMap }).index;
    return info;
}
