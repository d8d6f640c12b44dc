// Run inside an Internet Explorer page by BrowserIEObject (execScript) for data scraping. Elements
// are named by the cache ids the IE port gives them (kept on each element as its "customId").
function __byCustomId(id) {
    var all = document.getElementsByTagName('*');
    for (var i = 0; i < all.length; i++)
        if (String(all[i].customId) === String(id)) return all[i];
    return null;
}

function __pathFrom(root, el) {
    var path = [];
    for (; el && el !== root; el = el.parentNode) path.unshift(el.tagName.toLowerCase());
    return el === root ? path.join('>') : null;
}

function __byPath(root, path) {
    var found = [];
    (function walk(node, depth) {
        if (depth === path.length) { found.push(node); return; }
        for (var c = node.firstChild; c; c = c.nextSibling)
            if (c.nodeType === 1 && c.tagName.toLowerCase() === path[depth]) walk(c, depth + 1);
    })(root, 0);
    return found;
}

// The nearest common ancestor of two samples is the list; the samples' path below it is the item.
function OnFindExtractPattern(customId1, customId2) {
    var a = __byCustomId(customId1), b = __byCustomId(customId2);
    if (!a) return '{"retCode":0,"status":1001}';
    if (!b) return '{"retCode":0,"status":1002}';
    for (var root = a.parentNode; root; root = root.parentNode) {
        var pa = __pathFrom(root, a), pb = __pathFrom(root, b);
        if (pb !== null && pa === pb)
            return JSON.stringify({ retCode: 1, rootCustomId: root.customId, itemSelector: pa });
    }
    return '{"retCode":0,"status":1007}';
}

// The rows: a table's cells, or for each column path the texts of the elements it finds.
function OnExtractDataByPattern(rootCustomId, extractTable, columns) {
    var root = __byCustomId(rootCustomId);
    if (!root) return '{"retCode":0}';
    var data = [];
    if (extractTable) {
        for (var r = 0; r < root.rows.length; r++) {
            var row = [];
            for (var c = 0; c < root.rows[r].cells.length; c++) row.push(root.rows[r].cells[c].innerText);
            data.push(row);
        }
    } else {
        var cols = JSON.parse(columns);
        for (var k = 0; k < cols.length; k++) {
            var items = __byPath(root, String(cols[k].itemSelector || cols[k]).split('>'));
            for (var n = 0; n < items.length; n++) (data[n] = data[n] || [])[k] = items[n].innerText;
        }
    }
    return JSON.stringify({ retCode: 1, data: data });
}
