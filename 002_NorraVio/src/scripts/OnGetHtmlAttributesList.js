// The names of an element's attributes.
function OnGetHtmlAttributesList(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    return { retCode: 1, attributes: Array.prototype.map.call(el.attributes, function (a) { return a.name; }) };
}
