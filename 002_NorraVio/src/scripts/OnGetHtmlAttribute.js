// One attribute of an element as text; of the page (customId "") also url, title and cookie.
function OnGetHtmlAttribute(msg) {
    var name = String(msg.attrName || '');
    var lower = name.toLowerCase();
    if (!msg.customId && lower === 'url') return { retCode: 1, attrValue: location.href };
    if (!msg.customId && lower === 'title') return { retCode: 1, attrValue: document.title };
    if (!msg.customId && lower === 'cookie') return { retCode: 1, attrValue: document.cookie };
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var special = {
        outerhtml: function () { return el.outerHTML; },
        innerhtml: function () { return el.innerHTML; },
        innertext: function () { return el.textContent; },
        text: function () { return el.textContent; },
        tag: function () { return el.tagName.toLowerCase(); },
        value: function () { return el.value !== undefined ? el.value : el.getAttribute('value'); },
        checked: function () { return String(!!el.checked); }
    }[lower];
    var value = special ? special() : el.hasAttribute(name) ? el.getAttribute(name) : el[name];
    return value === undefined || value === null ? { retCode: 0 } : { retCode: 1, attrValue: String(value) };
}
