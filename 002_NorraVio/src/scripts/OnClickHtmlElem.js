// Clicks the element (at x, y in the window when given, else at its middle).
function OnClickHtmlElem(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var r = el.getBoundingClientRect();
    var given = msg.x !== undefined && msg.x !== -1;
    var x = given ? msg.x - (msg.windowLeft || 0) : r.left + r.width / 2;
    var y = given ? msg.y - (msg.windowTop || 0) : r.top + r.height / 2;
    ['mousedown', 'mouseup'].forEach(function (type) {
        el.dispatchEvent(new MouseEvent(type, { bubbles: true, cancelable: true, clientX: x, clientY: y }));
    });
    el.click();
    return { retCode: 1 };
}
