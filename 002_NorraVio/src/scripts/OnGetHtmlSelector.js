// A CSS selector that names the element in the page: its tag path with ids and places.
function OnGetHtmlSelector(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var path = [];
    for (; el && el.nodeType === 1; el = el.parentElement) {
        if (el.id) { path.unshift('#' + el.id); break; }
        var n = 1;
        for (var s = el.previousElementSibling; s; s = s.previousElementSibling) if (s.tagName === el.tagName) n++;
        path.unshift(el.tagName.toLowerCase() + ':nth-of-type(' + n + ')');
    }
    return { retCode: 1, selector: path.join(' > ') };
}
