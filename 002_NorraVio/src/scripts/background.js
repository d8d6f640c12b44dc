// NorraVio's background script, run by the extension's loader once LoadScripts has answered:
// `port` is the native-messaging port to NorraVio and `scripts` the LoadScripts answer. Browser-level
// commands are answered here with the tabs and windows API; element commands go to the tab, where
// content.js hands each to its On<commandName> script. Every answer carries the request's id as returnId.
var pending = {};
var nextRequest = 1;

function ask(commandName, fields, done) {
    var msg = Object.assign({ commandName: commandName, requestId: nextRequest++ }, fields);
    if (done) pending[msg.requestId] = done;
    port.postMessage(msg);
}

function reply(msg, answer) {
    answer.returnId = msg.requestId;
    port.postMessage(answer);
}

function pageScripts() {
    var code = scripts.content;
    Object.keys(scripts).forEach(function (name) { if (/^On.*\.js$/.test(name)) code += '\n' + scripts[name]; });
    return code;
}

function inject(tabId) {
    chrome.tabs.executeScript(tabId, { code: pageScripts() });
}

function pattern(text) {
    return new RegExp('^' + String(text).replace(/[.+?^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*') + '$', 'i');
}

function tabsMatching(query, done) {
    chrome.tabs.query({}, function (tabs) {
        done(tabs.filter(function (t) {
            return (!query.url || pattern(query.url).test(t.url)) && (!query.title || pattern(query.title).test(t.title));
        }));
    });
}

var browserCommands = {
    IsPluginReady: function (msg, done) { done({ retCode: 1, ready: true }); },
    GetActiveTabId: function (msg, done) {
        var query = msg.windowId > 0 ? { active: true, windowId: msg.windowId } : { active: true, currentWindow: true };
        chrome.tabs.query(query, function (tabs) { done(tabs.length ? { retCode: 1, tabId: tabs[0].id } : { retCode: 0, tabId: -1 }); });
    },
    GetWindowIdForTabId: function (msg, done) {
        chrome.tabs.get(msg.tabId, function (tab) { done(tab ? { retCode: 1, windowId: tab.windowId } : { retCode: 0, windowId: -1 }); });
    },
    CreateTab: function (msg, done) {
        chrome.tabs.create({ url: msg.url || 'about:blank', active: msg.active !== false, index: msg.index }, function (tab) {
            done({ retCode: 1, success: true, tabId: tab.id });
        });
    },
    UpdateTab: function (msg, done) {
        var change = { active: msg.active !== false };
        if (msg.url) change.url = msg.url;
        chrome.tabs.update(msg.tabId, change, function (tab) { done(tab ? { retCode: 1, tabId: tab.id } : { retCode: 0 }); });
    },
    Navigate: function (msg, done) {
        chrome.tabs.update(msg.tabId, { url: msg.url }, function (tab) { done({ retCode: tab ? 1 : 0 }); });
    },
    CloseTab: function (msg, done) {
        chrome.tabs.remove(msg.tabIds !== undefined ? msg.tabIds : msg.tabId, function () { done({ retCode: 1, success: true }); });
    },
    QueryTab: function (msg, done) {
        tabsMatching(msg, function (tabs) { done({ retCode: 1, tabs: tabs.map(function (t) { return t.id; }) }); });
    },
    UpdateWindow: function (msg, done) {
        var change = {};
        ['focused', 'state', 'width', 'height'].forEach(function (k) { if (msg[k] !== undefined) change[k] = msg[k]; });
        chrome.windows.update(msg.windowId, change, function (w) { done({ retCode: w ? 1 : 0 }); });
    },
    // With no element asked for (tabId -1), the tab whose url fits attrMap.url is the answer, by index.
    GetHtmlElemById: function (msg, done) {
        if (msg.tabId !== -1) return toTab(msg, done);
        tabsMatching({ url: msg.attrMap && msg.attrMap.url }, function (tabs) {
            var tab = tabs[(msg.index || 1) - 1];
            done(tab ? { retCode: 1, customId: String(tab.id) } : { retCode: 0 });
        });
    },
    NavigationCommand: function (msg, done) {
        var command = String(msg.command).toLowerCase();
        var api = { back: chrome.tabs.goBack, forward: chrome.tabs.goForward, reload: chrome.tabs.reload }[command];
        if (!api) return toTab(msg, done);
        api(msg.tabId, function () { done({ retCode: chrome.runtime.lastError ? 0 : 1 }); });
    },
    // The point is in a window: its active tab answers.
    GetHtmlFromPoint: function (msg, done) {
        chrome.tabs.query({ active: true, windowId: msg.windowId }, function (tabs) {
            if (!tabs.length) return done({ retCode: 0 });
            toTab(Object.assign({}, msg, { tabId: tabs[0].id }), done);
        });
    }
};

function toTab(msg, done) {
    chrome.tabs.sendMessage(msg.tabId, msg, function (answer) {
        done(answer || { retCode: 0 });
    });
}

port.onMessage.addListener(function (msg) {
    if (msg.returnId) {
        var done = pending[msg.returnId];
        delete pending[msg.returnId];
        if (done) done(msg);
        return;
    }
    var command = browserCommands[msg.commandName] || toTab;
    command(msg, function (answer) { reply(msg, answer); });
});

chrome.tabs.query({}, function (tabs) { tabs.forEach(function (t) { inject(t.id); }); });
chrome.tabs.onUpdated.addListener(function (tabId, change) { if (change.status === 'complete') inject(tabId); });
chrome.windows.getAll(function (windows) {
    windows.forEach(function (w) { ask('RegisterNewlyCreatedWindowId', { windowId: w.id }); });
});
chrome.windows.onCreated.addListener(function (w) { ask('RegisterNewlyCreatedWindowId', { windowId: w.id }); });
chrome.windows.onRemoved.addListener(function (windowId) { ask('UnregisterWindowId', { windowId: windowId }); });
var matchSelectorInfo = [];
ask('GetMatchSelectorInfo', {}, function (answer) { matchSelectorInfo = answer.matchSelectorInfo || []; });
