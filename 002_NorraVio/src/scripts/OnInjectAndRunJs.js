// Runs jsCode, a function (ele, input, tabId), on the element (none when customId is ""); its
// return value is the result, or the error's text with isScriptErr 1.
function OnInjectAndRunJs(msg) {
    var el = msg.customId ? elementOf(msg.customId) : null;
    if (msg.customId && !el) return { retCode: 0 };
    try {
        var f = (0, eval)('(' + msg.jsCode + ')');
        var result = f(el, msg.input, msg.tabId);
        return { retCode: 1, isScriptErr: 0, result: result === undefined ? null : result };
    } catch (e) {
        return { retCode: 1, isScriptErr: 1, result: String(e) };
    }
}
