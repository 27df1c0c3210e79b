// Funzioni del companion web aggiunte a window.zenrelix (dopo js/zenrelix-interop.js).
(function () {
    'use strict';

    // Testo negli appunti anche fuori da un contesto sicuro (http su LAN), dove navigator.clipboard manca.
    function copyText(text) {
        if (navigator.clipboard && window.isSecureContext) return navigator.clipboard.writeText(text);
        const ta = document.createElement('textarea');
        ta.value = text;
        ta.style.position = 'fixed';
        ta.style.opacity = '0';
        document.body.appendChild(ta);
        ta.select();
        document.execCommand('copy');
        ta.remove();
        return Promise.resolve();
    }

    Object.assign(window.zenrelix, {
        // Identificativo stabile del browser, per le sue chat (crypto.randomUUID richiede https).
        deviceId: function () {
            const key = 'zenrelix.deviceId';
            try {
                let id = localStorage.getItem(key);
                if (!id) {
                    const bytes = crypto.getRandomValues(new Uint8Array(16));
                    id = Array.from(bytes, b => b.toString(16).padStart(2, '0')).join('');
                    localStorage.setItem(key, id);
                }
                return id;
            } catch (e) { return null; }
        },

        // Condivide l'indirizzo (path sul companion) col foglio di condivisione, altrimenti lo copia.
        shareUrl: async function (title, path) {
            const url = new URL(path || '/', location.origin).href;
            if (navigator.share) {
                try { await navigator.share({ title: title || document.title, url: url }); return; }
                catch (e) { if (e && e.name === 'AbortError') return; }
            }
            await copyText(url);
            window.zenrelix.toast('Indirizzo copiato: ' + url);
        },
    });
})();
