// All elements below customId (the page when "") with the tag and attributes asked for.
function OnGetHtmlCollectionById(msg) {
    var root = elementOf(msg.customId);
    if (!root) return { retCode: 0 };
    var found = findElements(root, msg.tagName, msg.attrMap);
    return { retCode: 1, customIds: found.map(function (el) { return customIdOf(el, msg.tabId); }) };
}
