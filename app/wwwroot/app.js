// Browser helpers that the pages call through JS interop.
window.coderCue = {
    copyText: async text => {
        try { await navigator.clipboard.writeText(text); return true; } catch { return false; }
    }
};
