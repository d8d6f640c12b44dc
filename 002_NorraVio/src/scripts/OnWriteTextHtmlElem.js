// Types text into a field (after its text when append), as input events tell the page.
function OnWriteTextHtmlElem(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    var text = String(msg.text || '');
    if ('value' in el) el.value = msg.append ? el.value + text : text;
    else el.textContent = msg.append ? el.textContent + text : text;
    el.dispatchEvent(new Event('input', { bubbles: true }));
    el.dispatchEvent(new Event('change', { bubbles: true }));
    return { retCode: 1 };
}
