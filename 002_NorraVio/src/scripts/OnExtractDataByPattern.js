// The data of a list: for a table (extractTable) each row's cells, else for each column (an
// itemSelector tag path below the root) the texts of the elements on that path, row by row.
function elementsOnPath(root, path) {
    var level = [root];
    path.split('>').forEach(function (tag) {
        var next = [];
        level.forEach(function (el) {
            Array.prototype.forEach.call(el.children, function (c) { if (c.tagName.toLowerCase() === tag) next.push(c); });
        });
        level = next;
    });
    return level;
}

function OnExtractDataByPattern(msg) {
    var root = elementOf(msg.customId);
    if (!root) return { retCode: 0 };
    var data = [];
    if (msg.extractTable) {
        Array.prototype.forEach.call(root.rows || [], function (row) {
            data.push(Array.prototype.map.call(row.cells, function (c) { return c.textContent.trim(); }));
        });
    } else {
        (msg.columns || []).forEach(function (column, k) {
            var path = typeof column === 'string' ? column : column.itemSelector;
            elementsOnPath(root, path).forEach(function (el, n) { (data[n] = data[n] || [])[k] = el.textContent.trim(); });
        });
    }
    return { retCode: 1, data: data };
}
