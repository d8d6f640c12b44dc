// Two samples of a list: their nearest ancestor in which both lie at the same tag path is the list
// (rootCustomId); that path is the item (itemSelector).
function tagPath(root, el) {
    var path = [];
    for (; el && el !== root; el = el.parentElement) path.unshift(el.tagName.toLowerCase());
    return el === root ? path.join('>') : null;
}

function OnFindExtractPattern(msg) {
    var a = elementOf(msg.customId1), b = elementOf(msg.customId2);
    if (!a) return { retCode: 0, status: 1001 };
    if (!b) return { retCode: 0, status: 1002 };
    for (var root = a.parentElement; root; root = root.parentElement) {
        var pa = tagPath(root, a);
        if (pa !== null && pa === tagPath(root, b))
            return { retCode: 1, rootCustomId: customIdOf(root, msg.tabId), itemSelector: pa };
    }
    return { retCode: 0, status: 1007 };
}
