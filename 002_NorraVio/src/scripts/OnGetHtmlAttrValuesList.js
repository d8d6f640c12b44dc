// An element's attributes and their values, with its tag and short text.
function OnGetHtmlAttrValuesList(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var map = attrMapOf(el);
    map.tag = el.tagName.toLowerCase();
    return { retCode: 1, htmlAttributes: map };
}
