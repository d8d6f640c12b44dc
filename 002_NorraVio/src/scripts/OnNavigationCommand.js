// In the page: isready (1 when loaded), checktab (the tab answers), stop; back, forward and
// reload through its history.
function OnNavigationCommand(msg) {
    switch (String(msg.command).toLowerCase()) {
        case 'isready': return { retCode: document.readyState === 'complete' ? 1 : 0 };
        case 'checktab': return { retCode: 1 };
        case 'stop': window.stop(); return { retCode: 1 };
        case 'back': history.back(); return { retCode: 1 };
        case 'forward': history.forward(); return { retCode: 1 };
        case 'reload': location.reload(); return { retCode: 1 };
    }
    return { retCode: 0 };
}
