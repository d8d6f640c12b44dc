// Sets an attribute; of the page (customId "") the cookie: "k=v" sets one, "" clears them all.
function OnSetHtmlAttribute(msg) {
    var name = String(msg.attrName || '');
    var value = msg.attrValue === null || msg.attrValue === undefined ? '' : String(msg.attrValue);
    if (!msg.customId && name.toLowerCase() === 'cookie') {
        if (value) document.cookie = value;
        else document.cookie.split(';').forEach(function (c) {
            if (c.trim()) document.cookie = c.split('=')[0].trim() + '=; expires=Thu, 01 Jan 1970 00:00:00 GMT';
        });
        return { retCode: 1 };
    }
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var lower = name.toLowerCase();
    if (lower === 'value') el.value = value;
    else if (lower === 'innertext' || lower === 'text') el.textContent = value;
    else if (lower === 'innerhtml') el.innerHTML = value;
    else el.setAttribute(name, value);
    return { retCode: 1 };
}
