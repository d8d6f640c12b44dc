// The element's text and its rectangle on the screen.
function OnGetElementTextInfoEx(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var r = OnGetHtmlRectangle({ customId: msg.customId, pageRenderOfsX: msg.pageRenderOfsX, pageRenderOfsY: msg.pageRenderOfsY });
    return { retCode: 1, text: (el.textContent || '').trim(), left: r.left, top: r.top, right: r.right, bottom: r.bottom };
}
