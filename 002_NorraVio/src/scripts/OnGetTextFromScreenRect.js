// The text of the elements whose rectangles lie in a rectangle of the screen.
function OnGetTextFromScreenRect(msg) {
    var left = msg.left - (msg.windowLeft || 0) - (msg.pageRenderOfsX || 0);
    var top = msg.top - (msg.windowTop || 0) - (msg.pageRenderOfsY || 0);
    var texts = [];
    Array.prototype.forEach.call(document.body ? document.body.getElementsByTagName('*') : [], function (el) {
        if (el.children.length) return;
        var r = el.getBoundingClientRect();
        if (r.left >= left && r.top >= top && r.right <= left + msg.width && r.bottom <= top + msg.height && el.textContent.trim())
            texts.push(el.textContent.trim());
    });
    return { retCode: 1, text: texts.join(' ') };
}
