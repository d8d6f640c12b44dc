// Stand-in for Chrome or Firefox with the extension whose native-messaging host is NorraVio (002).
// It starts NorraVio as the browser does (Chrome: the extension's origin; Firefox: the path of the
// host's manifest_ff.json), speaks to it over its standard input and output (4-byte length + UTF-8
// JSON), asks LoadScripts as the extension's loader does, and runs the scripts NorraVio ships:
// background.js with a small tabs/windows API over pages loaded with jsdom, and content.js with the
// On*.js scripts in each page. Pages have no layout here (rectangles are empty).
//
//   node extension.js [--firefox] [--stay] [--host NorraVio.exe] PAGE...
//   node extension.js --pelvenex [--stay] PAGE...
//
// With --pelvenex it stands in for the in-house browser instead: no NorraVio; it serves the pipe
// eltaren_chrome_pipe (under Mono a Unix socket, $TMPDIR/CoreFxPipe_eltaren_chrome_pipe) with the
// same framing and commands, runs the same scripts (read from 002_NorraVio/src/scripts) and answers
// each request with its requestId (or its uuid) as returnId.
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
const pages = args.filter((a, i) => !a.startsWith('--') && (hostIndex < 0 || i !== hostIndex + 1));

const pelvenex = args.includes('--pelvenex');
const fs = require('fs');
const net = require('net');

// The host, started as the browser starts a native-messaging host.
const hostArgs = firefox ? [path.join(__dirname, 'manifest_ff.json'), 'eltaren@extension'] : ['chrome-extension://eltarenextension/', '--parent-window=0'];
const host = pelvenex ? pipeServer() : spawn('mono', [hostExe, ...hostArgs], { stdio: ['pipe', 'pipe', 'pipe'], env: Object.assign({ MONO_IOMAP: 'all' }, process.env) });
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
    // The scripts come from the files NorraVio ships.
    server.scripts = {};
    const dir = path.join(__dirname, '..', '..', '002_NorraVio', 'src', 'scripts');
    fs.readdirSync(dir).forEach(f => { server.scripts[/^On/.test(f) ? f : f.replace(/\.js$/, '')] = fs.readFileSync(path.join(dir, f), 'utf8'); });
    return server;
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
    const scripts = pelvenex ? Object.assign({}, host.scripts) : await new Promise(resolve => {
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
    for (const [i, page] of pages.entries())
        await createTab(/^[a-z]+:/i.test(page) ? page : path.resolve(page), i === 0);
    new Function('chrome', 'port', 'scripts', scripts.background)(chrome, port, scripts);
    console.log('port ' + hostPort);
    console.log('ready');
}

start();
