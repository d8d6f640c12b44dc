// A list's items: the selected ones (getAllItems 0) or all; itemsToSelect selects those texts first.
// retCode 2: not a list; 3: an item to select is not in it.
function OnHtmlSelectedItems(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    if (!el.options) return { retCode: 2 };
    var options = Array.prototype.slice.call(el.options);
    if (msg.itemsToSelect) {
        var wanted = msg.itemsToSelect.map(String);
        if (wanted.some(function (t) { return !options.some(function (o) { return o.text === t || o.value === t; }); })) return { retCode: 3 };
        options.forEach(function (o) { o.selected = wanted.indexOf(o.text) >= 0 || wanted.indexOf(o.value) >= 0; });
        el.dispatchEvent(new Event('change', { bubbles: true }));
    }
    var items = options.filter(function (o) { return msg.getAllItems || o.selected; });
    return { retCode: 1, selectedItems: items.map(function (o) { return o.text; }) };
}
