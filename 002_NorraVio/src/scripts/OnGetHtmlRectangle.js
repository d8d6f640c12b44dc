// The element's rectangle: in the page (useClientCoordinates 1) or on the screen.
function OnGetHtmlRectangle(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    if (msg.scrollIntoView && el.scrollIntoView) el.scrollIntoView();
    var r = rectOf(el);
    if (!msg.useClientCoordinates) {
        var dx = (window.screenX || 0) + (msg.pageRenderOfsX || 0), dy = (window.screenY || 0) + (msg.pageRenderOfsY || 0);
        r = { left: r.left + dx, top: r.top + dy, right: r.right + dx, bottom: r.bottom + dy };
    }
    r.retCode = 1;
    return r;
}
