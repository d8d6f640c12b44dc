// Whether the element is still in the page.
function OnIsHtmlElemValid(msg) {
    return { retCode: elementOf(msg.customId) ? 1 : 0 };
}
