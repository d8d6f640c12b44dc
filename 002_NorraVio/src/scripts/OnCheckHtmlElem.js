// Checks (doCheck 1) or unchecks (0) a check box or radio button, as a click would.
function OnCheckHtmlElem(msg) {
    var el = elementOf(msg.customId);
    if (!el) return { retCode: 0 };
    if (el.checked !== !!msg.doCheck) el.click();
    return { retCode: 1 };
}
