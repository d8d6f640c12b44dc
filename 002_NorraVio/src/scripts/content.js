// NorraVio's content script, run in each page together with the On*.js scripts: it names elements
// with customIds "<tabId>|<n>" and hands each command the background sends to On<commandName>(msg),
// whose return value is the answer (retCode 1: done, 0: failed).
var eltaren = window.eltaren || (window.eltaren = { elements: [], ignoreNextKeystroke: false });

// The customId of an element in this tab (numbers are given as elements are first named).
function customIdOf(el, tabId) {
    if (!el) return '';
    var n = eltaren.elements.indexOf(el);
    if (n < 0) n = eltaren.elements.push(el) - 1;
    return tabId + '|' + n;
}

// The element a customId names: "" is the document's root; the part before "|" may be left out.
function elementOf(customId) {
    if (customId === undefined || customId === null || customId === '') return document.documentElement;
    var n = parseInt(String(customId).split('|').pop(), 10);
    var el = eltaren.elements[n];
    return el && el.isConnected ? el : null;
}

// The attributes an element is found by: its tag's own attributes, and its text when short.
function attrMapOf(el) {
    var map = {};
    for (var i = 0; i < el.attributes.length; i++) map[el.attributes[i].name] = el.attributes[i].value;
    var text = (el.textContent || '').trim();
    if (text && text.length <= 50 && !el.children.length) map.innertext = text;
    return map;
}

function matchesValue(pattern, value) {
    if (value === undefined || value === null) return false;
    pattern = String(pattern);
    if (pattern.indexOf('*') < 0) return pattern === String(value);
    return new RegExp('^' + pattern.replace(/[.+?^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*') + '$').test(String(value));
}

// Elements below root with the tag (any when empty) whose attributes fit attrMap, in document order.
function findElements(root, tagName, attrMap) {
    attrMap = attrMap || {};
    var candidates = attrMap['css-selector'] ? root.querySelectorAll(attrMap['css-selector'])
        : root.getElementsByTagName(tagName || '*');
    return Array.prototype.filter.call(candidates, function (el) {
        if (tagName && el.tagName.toLowerCase() !== String(tagName).toLowerCase()) return false;
        return Object.keys(attrMap).every(function (k) {
            if (k === 'css-selector' || k === 'url' || k === 'title') return true;
            if (k === 'innertext') return matchesValue(attrMap[k], (el.textContent || '').trim());
            return matchesValue(attrMap[k], el.getAttribute(k));
        });
    });
}

function rectOf(el) {
    var r = el.getBoundingClientRect();
    return { left: Math.round(r.left), top: Math.round(r.top), right: Math.round(r.right), bottom: Math.round(r.bottom) };
}

if (!eltaren.listening) {
    eltaren.listening = true;
    document.addEventListener('keydown', function (e) {
        if (eltaren.ignoreNextKeystroke) { eltaren.ignoreNextKeystroke = false; e.stopImmediatePropagation(); }
    }, true);
    chrome.runtime.onMessage.addListener(function (msg, sender, sendResponse) {
        var handler = window['On' + msg.commandName];
        var answer;
        try {
            answer = handler ? handler(msg) : { retCode: 0 };
        } catch (e) {
            answer = { retCode: 0, error: String(e) };
        }
        sendResponse(answer);
    });
}
