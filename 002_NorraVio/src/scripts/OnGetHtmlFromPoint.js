// The element at a point of the screen (the page starts at window + render offset).
function OnGetHtmlFromPoint(msg) {
    var x = msg.screenX - (msg.windowLeft || 0) - (msg.pageRenderOfsX || 0);
    var y = msg.screenY - (msg.windowTop || 0) - (msg.pageRenderOfsY || 0);
    var el = document.elementFromPoint ? document.elementFromPoint(x, y) : null;
    return el ? { retCode: 1, customId: customIdOf(el, msg.tabId) } : { retCode: 0 };
}
