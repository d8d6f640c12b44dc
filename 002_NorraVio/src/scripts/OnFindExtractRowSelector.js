// The row the element is in (a table row or list item), and its tag path from the row.
function OnFindExtractRowSelector(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    for (var row = el; row; row = row.parentElement) {
        if (row.tagName === 'TR' || row.tagName === 'LI')
            return { retCode: 1, rowCustomId: customIdOf(row, msg.tabId), rowSelector: tagPath(row, el) };
    }
    return { retCode: 0 };
}
