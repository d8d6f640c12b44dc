// Stand-in for Chrome or Firefox with the extension whose native-messaging host is NorraVio (002).
// It starts NorraVio as the browser does (Chrome: the extension's origin; Firefox: the path of the
// host's manifest_ff.json), speaks to it over its standard input and output (4-byte length + UTF-8
// JSON), asks LoadScripts as the extension's loader does, and runs the scripts NorraVio ships:
// background.js with a small tabs/windows API over pages loaded with jsdom, and content.js with the
// On*.js scripts in each page. Pages have no layout here (see load for their rectangles).
//
//   node extension.js [--firefox] [--stay] [--host NorraVio.exe] PAGE...
//   node extension.js --pelvenex [--stay] PAGE...
//   node extension.js --ie [--stay] PAGE...
//
// With --pelvenex it stands in for the in-house browser instead: no NorraVio; it serves the pipe
// eltaren_chrome_pipe (under Mono a Unix socket, $TMPDIR/CoreFxPipe_eltaren_chrome_pipe) with the
// same framing and commands, runs the same scripts (read from 002_NorraVio/src/scripts) and answers
// each request with its requestId (or its uuid) as returnId.
//
// With --ie it stands in for Internet Explorer: no NorraVio and no background script; it answers the page
// requests of the managed stand-ins (stubs/SHDocVw, stubs/mshtml) on a loopback TCP port, a line of
// JSON each way, and, with STUB_DESKTOP and STUB_WINDOW (its IEFrame window, see `window`), keeps its
// window's tab row (a Tab with a TabItem a tab) and its Internet Explorer_Server window (whose value is
// that port) in the description; the TabItem selected there is the tab shown.
//
// PAGE is a local file or an http(s) URL; each opens in a tab of window 1, the first one active.
// Standard output: "scripts N" (the LoadScripts answer), "port N" (the host's websocket port: its
// browser's default, or the one it found free and said so), "ready" once the scripts run in every tab,
// "from host: <json>" for NorraVio's answers to the extension's own requests, and
// "host exited <code>". When this program's standard input closes (unless --stay) or it is asked to
// end (SIGTERM), the browser closes: it closes NorraVio's input and ends when NorraVio does.
'use strict';
const path = require('path');
const { spawn } = require('child_process');
const { JSDOM, VirtualConsole } = require('jsdom');

const args = process.argv.slice(2);
const firefox = args.includes('--firefox');
const hostIndex = args.indexOf('--host');
const hostExe = hostIndex >= 0 ? args[hostIndex + 1] : path.join(__dirname, '..', '..', '002_NorraVio', 'bin', 'Debug', 'NorraVio.exe');
const pages = args.filter((a, i) => !a.startsWith('-') && (hostIndex < 0 || i !== hostIndex + 1));

const pelvenex = args.includes('--pelvenex');
const ie = args.includes('--ie');
const fs = require('fs');
const net = require('net');

// The host, started as the browser starts a native-messaging host.
const hostArgs = firefox ? [path.join(__dirname, 'manifest_ff.json'), 'eltaren@extension'] : ['chrome-extension://eltarenextension/', '--parent-window=0'];
const host = pelvenex ? pipeServer() : ie ? ieServer() : spawn('mono', [hostExe, ...hostArgs], { stdio: ['pipe', 'pipe', 'pipe'], env: Object.assign({ MONO_IOMAP: 'all' }, process.env) });
let hostPort = firefox ? 9634 : 9633;
host.stderr.on('data', chunk => {
    process.stderr.write(chunk);
    const found = /Found new port: (\d+)/.exec(chunk.toString());
    if (found) hostPort = Number(found[1]);
});
host.on('exit', code => { console.log('host exited ' + code); process.exit(0); });
if (!args.includes('--stay')) {
    process.stdin.on('end', () => host.stdin.end());
    process.stdin.resume();
}
process.on('SIGTERM', () => host.stdin.end());

// The in-house browser's pipe, shaped as the host process is used here: what the scripts post goes
// to the pipe's client (answers only), what the client writes comes in as on the host's output.
function pipeServer() {
    const { PassThrough } = require('stream');
    const { EventEmitter } = require('events');
    const server = Object.assign(new EventEmitter(), { stdin: new PassThrough(), stdout: new PassThrough(), stderr: new PassThrough() });
    const socketPath = path.join(process.env.TMPDIR || '/tmp', 'CoreFxPipe_eltaren_chrome_pipe');
    let client = null;
    server.stdin.on('data', frame => {
        const msg = JSON.parse(frame.slice(4).toString('utf8'));
        if (client && msg.returnId) client.write(frame);
    });
    server.stdin.on('finish', () => { try { fs.unlinkSync(socketPath); } catch (e) { } server.emit('exit', 0); });
    try { fs.unlinkSync(socketPath); } catch (e) { }
    net.createServer(socket => {
        client = socket;
        let pending = Buffer.alloc(0);
        socket.on('data', chunk => {
            // A request names its answer by requestId, or else by its uuid (a number).
            pending = Buffer.concat([pending, chunk]);
            while (pending.length >= 4 && pending.length >= 4 + pending.readInt32LE(0)) {
                const msg = JSON.parse(pending.slice(4, 4 + pending.readInt32LE(0)).toString('utf8'));
                pending = pending.slice(4 + pending.readInt32LE(0));
                if (!msg.requestId) msg.requestId = Number(msg.uuid);
                const data = Buffer.from(JSON.stringify(msg), 'utf8');
                const length = Buffer.alloc(4);
                length.writeInt32LE(data.length, 0);
                server.stdout.write(Buffer.concat([length, data]));
            }
        });
        socket.on('error', () => { });
    }).listen(socketPath);
    server.scripts = shippedScripts();
    return server;
}

// The scripts, from the files NorraVio ships.
function shippedScripts() {
    const scripts = {};
    const dir = path.join(__dirname, '..', '..', '002_NorraVio', 'src', 'scripts');
    fs.readdirSync(dir).forEach(f => { scripts[/^On/.test(f) ? f : f.replace(/\.js$/, '')] = fs.readFileSync(path.join(dir, f), 'utf8'); });
    return scripts;
}

// Internet Explorer's page requests: {tab, op, ref, name, value, args}, answered {value} or {error}.
// tab 0 is the tab shown; ref is "window", "document" or an element handed out before (as {ref}).
function ieServer() {
    const { PassThrough } = require('stream');
    const { EventEmitter } = require('events');
    const server = Object.assign(new EventEmitter(), { stdin: new PassThrough(), stdout: new PassThrough(), stderr: new PassThrough(), scripts: shippedScripts() });
    server.stdin.on('finish', () => server.emit('exit', 0));
    server.listening = new Promise(resolve => net.createServer(socket => {
        let text = '';
        socket.on('data', chunk => {
            text += chunk.toString('utf8');
            if (!text.endsWith('\n')) return;
            let r;
            Promise.resolve().then(() => ieAnswer(r = JSON.parse(text))).then(value => ({ value }), e => ({ error: String(e && e.message || e) }))
                .then(answer => {
                    // ieport's calls are answered with the text alone (none on failure).
                    socket.end(r && r.op === 'ieport' ? (answer.value === null || answer.value === undefined ? '' : String(answer.value)) : JSON.stringify(answer) + '\n');
                    if (r && r.op === 'quit') host.stdin.end();
                });
        });
        socket.on('error', () => { });
    }).listen(0, '127.0.0.1', function () { hostPort = this.address().port; resolve(); }));
    return server;
}

async function ieAnswer(r) {
    if (!r.tab) ieDesktop('read');
    let tab = tabs.get(r.tab) || [...tabs.values()].find(t => t.active);
    if (r.op === 'navigate') {
        (tab ? navigate(tab, r.value) : createTab(r.value, true)).then(() => ieDesktop());
        return null;
    }
    if (!tab) throw new Error('No tab with id: ' + r.tab);
    const step = { back: -1, forward: 1, reload: 0 }[r.op];
    if (step !== undefined) {
        if (!tab.history[tab.position + step]) throw new Error('no page to go to');
        tab.position += step;
        await load(tab, tab.history[tab.position]);
        ieDesktop();
        return null;
    }
    if (r.op === 'ieport') return ieport[r.name](tab, ...r.args);
    if (r.op === 'state') return { url: tab.url, title: tab.title, complete: tab.status === 'complete' };
    if (r.op === 'quit') ieDesktop('close');
    if (r.op === 'stop' || r.op === 'quit') return null;
    const refs = tab.refs = tab.refs || [];
    const target = r.ref === 'window' ? tab.dom.window : r.ref === 'document' ? tab.dom.window.document : refs[r.ref];
    if (!target) throw new Error('no such object');
    let value;
    if (r.op === 'get') value = target[r.name];
    else if (r.op === 'set') target[r.name] = r.value;
    else if (r.op === 'call') value = target[r.name](...(r.args || []));
    if (value instanceof tab.dom.window.Node) {
        if (!refs.includes(value)) refs.push(value);
        return { ref: refs.indexOf(value) };
    }
    return value === undefined ? null : value;
}

// ieport.dll's element calls (after the window handle), computed by the scripts NorraVio ships, run in
// the page as in the other browsers' pages: a cache id is the page's customId, the answers are as
// the element plug-ins give them. The page lies at its Internet Explorer_Server window's place.
const pageAt = { left: 0, top: 60 };
function ask(tab, msg) {
    const window = tab.dom.window;
    if (!window.eltaren) window.eval(Object.keys(host.scripts).filter(k => k !== 'background').map(k => host.scripts[k]).join('\n'));
    let answer = { retCode: 0 };
    tab.messageListeners.forEach(f => f(Object.assign({ tabId: tab.id }, msg), {}, a => { answer = a; }));
    return answer;
}
const json = value => JSON.stringify(value);
const run = (tab, id, jsCode, input) => ask(tab, { commandName: 'InjectAndRunJs', customId: id, jsCode, input }).result;
const ieport = {
    ElementCacheIdFromPoint: (tab, x, y) => ask(tab, { commandName: 'GetHtmlFromPoint', screenX: x, screenY: y, windowLeft: pageAt.left, windowTop: pageAt.top }).customId,
    ElementRectFromPoint: (tab, x, y) => ieport.GetRectangleFromElem(tab, ieport.ElementCacheIdFromPoint(tab, x, y)),
    ElementCacheIdFromSelector: (tab, selector) => ask(tab, Object.assign({ commandName: 'GetHtmlElemById' }, JSON.parse(selector).html)).customId,
    GetRootElementId: tab => ieport.ElementCacheIdFromSelector(tab, json({ html: { tagName: '', attrMap: { 'css-selector': 'HTML' }, index: 1 } })),
    GetElementSelector(tab, id) {
        const info = ask(tab, { commandName: 'GetHtmlIdInfo', customId: id, computeIndex: 1 });
        if (!info.retCode) return null;
        delete info.retCode;
        return json({ wnd: [{ app: 'iexplore', cls: 'IEFrame' }, { cls: 'Internet Explorer_Server' }], html: info });
    },
    RebuildSelector: (tab, id) => ieport.GetElementSelector(tab, id),
    GetElementParentId: (tab, id) => ask(tab, { commandName: 'GetHtmlParentCustomId', customId: id }).parentCustomId,
    GetElementItems: (tab, id) => json({ items: ask(tab, { commandName: 'HtmlSelectedItems', customId: id, getAllItems: 1 }).selectedItems }),
    GetElementSelectedItems: (tab, id) => json({ selectedItems: ask(tab, { commandName: 'HtmlSelectedItems', customId: id, getAllItems: 0 }).selectedItems }),
    GetElementTextInfo: (tab, id) => json({ texts: [{ text: ask(tab, { commandName: 'GetHtmlValue', customId: id }).value, rect: JSON.parse(ieport.GetRectangleFromElem(tab, id)) }] }),
    GetElementValue: (tab, id) => json({ value: ask(tab, { commandName: 'GetHtmlValue', customId: id }).value }),
    GetElementChildren: (tab, id) => json({ children: run(tab, id, 'function(ele, input, tabId){ return Array.prototype.map.call(ele.children, function(c){ return customIdOf(c, tabId); }); }') }),
    GetElementChecked: (tab, id) => json({ checked: ask(tab, { commandName: 'GetHtmlAttribute', customId: id, attrName: 'checked' }).attrValue === 'true' ? 1 : 0 }),
    GetRectangleFromElem(tab, id) {
        const r = ask(tab, { commandName: 'GetHtmlRectangle', customId: id, pageRenderOfsX: pageAt.left, pageRenderOfsY: pageAt.top });
        return r.retCode ? json({ retCode: 0, x: r.left, y: r.top, width: r.right - r.left, height: r.bottom - r.top }) : null;
    },
    GetElementAttribute: (tab, id, name) => json({ attr: ask(tab, { commandName: 'GetHtmlAttribute', customId: id, attrName: name }).attrValue }),
    GetElementNodeName(tab, id) {
        const map = ask(tab, { commandName: 'GetHtmlAttrValuesList', customId: id }).htmlAttributes;
        return map ? json({ name: map.id ? map.tag + '#' + map.id : map.tag }) : null;
    },
    GetElementAttributeMap: (tab, id) => json({ attrs: ask(tab, { commandName: 'GetHtmlAttrValuesList', customId: id }).htmlAttributes }),
    GetElementCss: (tab, id, name) => json({ css: run(tab, id, 'function(ele, input){ return getComputedStyle(ele).getPropertyValue(input); }', name) }),
    InjectAndRunJs: (tab, id, jsCode, input) => json(run(tab, id, jsCode, input)),
    GetElementDocumentInfo: () => json({ frames: [] }), // the pages here have no frames
    ClickElement: (tab, id) => { ask(tab, { commandName: 'ClickHtmlElem', customId: id }); },
    SetElementChecked: (tab, id, checked) => { ask(tab, { commandName: 'CheckHtmlElem', customId: id, doCheck: checked ? 1 : 0 }); },
    SetElementFocus: (tab, id) => { ask(tab, { commandName: 'SetFocusedHtmlElement', customId: id }); },
    SetElementSelectedItems: (tab, id, text) => { ask(tab, { commandName: 'HtmlSelectedItems', customId: id, getAllItems: 0, itemsToSelect: [text] }); },
    SetElementValue: (tab, id, text, append) => { ask(tab, { commandName: 'WriteTextHtmlElem', customId: id, text, append: !!append }); },
    SetElementAttribute: (tab, id, name, value) => { ask(tab, { commandName: 'SetHtmlAttribute', customId: id, attrName: name, attrValue: value }); },
    ScrollIntoView: (tab, id) => { ask(tab, { commandName: 'GetHtmlRectangle', customId: id, scrollIntoView: 1 }); },
};

// This window's lines in the description: the frame's (written by `window`) stays, its children are
// written anew from the tabs (mode 'read': none; 'close': the frame's too), the tab selected there (by
// a click on its TabItem) first made active.
function ieDesktop(mode) {
    const file = process.env.STUB_DESKTOP, frame = Number(process.env.STUB_WINDOW);
    if (!file || !frame || !hostPort) return;
    const mine = f => Number(f[0]) === frame || (Number(f[0]) > frame * 100 && Number(f[0]) < frame * 100 + 100);
    const lines = fs.readFileSync(file, 'utf8').split('\n').filter(l => l.length);
    const fields = lines.map(l => l.split('\t'));
    const shown = fields.find(f => mine(f) && f[7] === 'TabItem' && (f[13] || '').split(',').includes('selected'));
    if (shown && tabs.has(Number(shown[6]))) activate(tabs.get(Number(shown[6])));
    if (mode === 'read') return;
    const line = (h, parent, cls, title, aid, type, x, y, w, h2, value, state) =>
        [h, parent, frame, 'iexplore', cls, title, aid, type, x, y, w, h2, value, state].join('\t');
    const own = mode === 'close' ? [] : [line(frame * 100 + 1, frame, 'DirectUIHWND', 'Tab Row', '', 'Tab', 0, 30, 1024, 30, '', '')]
        .concat([...tabs.values()].map((t, i) => line(frame * 100 + 10 + i, frame * 100 + 1, '', t.title, t.id, 'TabItem', i * 200, 30, 200, 30, '', t.active ? 'selected' : '')))
        .concat([line(frame * 100 + 2, frame, 'Internet Explorer_Server', '', '', 'Pane', 0, 60, 1024, 708, hostPort, '')]);
    // Written whole, then put in place, so a reader never sees it half written.
    fs.writeFileSync(file + '.ie', lines.filter((l, i) => !mine(fields[i]) || (mode !== 'close' && Number(fields[i][0]) === frame)).concat(own).join('\n') + '\n');
    fs.renameSync(file + '.ie', file);
}

// The native port (chrome.runtime.Port): length-prefixed JSON both ways.
const listeners = [];
const port = {
    postMessage(msg) {
        const data = Buffer.from(JSON.stringify(msg), 'utf8');
        const length = Buffer.alloc(4);
        length.writeInt32LE(data.length, 0);
        host.stdin.write(Buffer.concat([length, data]));
    },
    onMessage: { addListener: f => listeners.push(f) },
};
let received = Buffer.alloc(0);
host.stdout.on('data', chunk => {
    received = Buffer.concat([received, chunk]);
    while (received.length >= 4 && received.length >= 4 + received.readInt32LE(0)) {
        const length = received.readInt32LE(0);
        const msg = JSON.parse(received.slice(4, 4 + length).toString('utf8'));
        received = received.slice(4 + length);
        if (msg.returnId && msg.returnId !== 1000000) console.log('from host: ' + JSON.stringify(msg));
        listeners.slice().forEach(f => f(msg));
    }
});

// Tabs and windows: each tab a page in jsdom, with its own history.
const tabs = new Map();
const windows = new Map([[1, { id: 1, focused: true, state: 'normal', width: 1024, height: 768 }]]);
const events = { updated: [], created: [], removed: [] };
let nextTab = 1;
const runtime = { lastError: undefined };

function info(tab) {
    return { id: tab.id, windowId: tab.windowId, index: [...tabs.values()].indexOf(tab), url: tab.url, title: tab.title, status: tab.status, active: tab.active };
}

async function load(tab, url) {
    tab.status = 'loading';
    const options = { runScripts: 'dangerously', pretendToBeVisual: true, virtualConsole: new VirtualConsole().sendTo(console, { omitJSDOMErrors: true }) };
    let dom;
    try {
        dom = /^(https?|about):/i.test(url) ? (url.startsWith('about:') ? new JSDOM('', Object.assign({ url: 'about:blank' }, options)) : await JSDOM.fromURL(url, options))
            : await JSDOM.fromFile(url.replace(/^file:\/\//, ''), options);
    } catch (e) {
        dom = new JSDOM('<title>' + e.message + '</title>', options);
    }
    if (dom.window.document.readyState !== 'complete')
        await new Promise(resolve => dom.window.addEventListener('load', resolve));
    // No layout here: an element placed by its style (left, top, width, height in px) has that
    // rectangle, html and body otherwise the page area (the window's inner size), any other an
    // empty one; the element at a point is the last placed one there.
    const px = v => parseFloat(v) || 0;
    dom.window.Element.prototype.getBoundingClientRect = function () {
        const style = dom.window.getComputedStyle(this), doc = dom.window.document;
        let r = { left: px(style.left), top: px(style.top), width: px(style.width), height: px(style.height) };
        if (!r.width && !r.height && (this === doc.documentElement || this === doc.body))
            r = { left: 0, top: 0, width: dom.window.innerWidth, height: dom.window.innerHeight };
        return Object.assign(r, { x: r.left, y: r.top, right: r.left + r.width, bottom: r.top + r.height });
    };
    dom.window.document.elementFromPoint = (x, y) => [...dom.window.document.querySelectorAll('*')].reverse().find(e => {
        const r = e.getBoundingClientRect();
        return x >= r.left && x < r.right && y >= r.top && y < r.bottom;
    }) || null;
    tab.dom = dom;
    tab.messageListeners = [];
    dom.window.chrome = { runtime: { onMessage: { addListener: f => tab.messageListeners.push(f) } } };
    tab.url = dom.window.location.href;
    tab.title = dom.window.document.title;
    tab.status = 'complete';
    events.updated.forEach(f => f(tab.id, { status: 'complete' }, info(tab)));
}

function navigate(tab, url) {
    tab.history = tab.history.slice(0, tab.position + 1).concat([url]);
    tab.position = tab.history.length - 1;
    return load(tab, url);
}

function activate(tab) {
    tabs.forEach(t => { if (t.windowId === tab.windowId) t.active = false; });
    tab.active = true;
}

async function createTab(url, active, index) {
    const tab = { id: nextTab++, windowId: 1, history: [], position: -1, active: false };
    tabs.set(tab.id, tab);
    if (active || tabs.size === 1) activate(tab);
    await navigate(tab, url);
    return tab;
}

// Back (-1), forward (1) or reload (0) in the tab's history.
function go(id, step, f) {
    const tab = tabs.get(id);
    if (!tab || !tab.history[tab.position + step]) return missing(id, f);
    tab.position += step;
    load(tab, tab.history[tab.position]).then(() => callback(f));
}

function callback(f, value) {
    if (f) f(value);
    runtime.lastError = undefined;
}

function missing(id, f) {
    runtime.lastError = { message: 'No tab with id: ' + id };
    callback(f, undefined);
}

const chrome = {
    runtime,
    tabs: {
        query(q, f) {
            callback(f, [...tabs.values()].filter(t => (q.active === undefined || t.active === q.active)
                && (q.windowId === undefined || t.windowId === q.windowId)
                && (!q.currentWindow || windows.get(t.windowId).focused)).map(info));
        },
        get(id, f) { tabs.has(id) ? callback(f, info(tabs.get(id))) : missing(id, f); },
        create(p, f) { createTab(p.url, p.active !== false, p.index).then(tab => callback(f, info(tab))); },
        update(id, p, f) {
            const tab = tabs.get(id);
            if (!tab) return missing(id, f);
            if (p.active) activate(tab);
            (p.url ? navigate(tab, p.url) : Promise.resolve()).then(() => callback(f, info(tab)));
        },
        remove(ids, f) {
            [].concat(ids).forEach(id => {
                const tab = tabs.get(id);
                const place = tab ? [...tabs.values()].filter(t => t.windowId === tab.windowId).indexOf(tab) : -1;
                tabs.delete(id);
                // As a browser does, the tab that takes a closed active one's place becomes active.
                const rest = tab && tab.active && [...tabs.values()].filter(t => t.windowId === tab.windowId);
                if (rest && rest.length) activate(rest[Math.min(place, rest.length - 1)]);
            });
            windows.forEach(w => {
                if (![...tabs.values()].some(t => t.windowId === w.id)) {
                    windows.delete(w.id);
                    events.removed.forEach(g => g(w.id));
                }
            });
            callback(f);
        },
        goBack(id, f) { go(id, -1, f); },
        goForward(id, f) { go(id, 1, f); },
        reload(id, f) { go(id, 0, f); },
        executeScript(id, p, f) {
            const tab = tabs.get(id);
            if (!tab || !tab.dom) return missing(id, f);
            tab.dom.window.eval(p.code);
            callback(f, []);
        },
        sendMessage(id, msg, f) {
            const tab = tabs.get(id);
            if (!tab || !tab.messageListeners || !tab.messageListeners.length) return missing(id, f);
            tab.messageListeners.forEach(listener => listener(msg, { id: 'extension' }, answer => callback(f, answer)));
        },
        onUpdated: { addListener: f => events.updated.push(f) },
    },
    windows: {
        getAll(f) { callback(f, [...windows.values()]); },
        update(id, p, f) {
            const w = windows.get(id);
            if (!w) return missing(id, f);
            Object.assign(w, p);
            callback(f, w);
        },
        onCreated: { addListener: f => events.created.push(f) },
        onRemoved: { addListener: f => events.removed.push(f) },
    },
};

// The extension's loader: the scripts come from the host, then background.js runs with them.
async function start() {
    const scripts = pelvenex || ie ? Object.assign({}, host.scripts) : await new Promise(resolve => {
        const loader = msg => {
            if (msg.returnId !== 1000000) return;
            listeners.splice(listeners.indexOf(loader), 1);
            resolve(msg);
        };
        listeners.push(loader);
        port.postMessage({ commandName: 'LoadScripts', requestId: 1000000 });
    });
    delete scripts.returnId;
    console.log('scripts ' + Object.keys(scripts).length);
    if (ie) await host.listening;
    for (const [i, page] of pages.entries())
        await createTab(/^[a-z]+:/i.test(page) ? page : path.resolve(page), i === 0).then(() => ie && ieDesktop());
    if (!ie) new Function('chrome', 'port', 'scripts', scripts.background)(chrome, port, scripts);
    console.log('port ' + hostPort);
    console.log('ready');
}

start();
