// A form field's value, else the element's text (its first line unless getFullText).
function OnGetHtmlValue(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var value = 'value' in el && el.tagName !== 'LI' ? String(el.value) : (el.textContent || '').trim();
    if (msg.getFullText === 0) value = value.split('\n')[0];
    return { retCode: 1, value: value };
}
