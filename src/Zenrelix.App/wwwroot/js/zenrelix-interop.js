// Funzioni del browser chiamate dal C# (IJSRuntime "zenrelix.*"), condivise da app desktop e companion.
(function () {
    'use strict';

    const NOTE_LINK = 'https://appassets.local/__note';
    let router = null;          // DotNetObjectReference<NavRouter>
    let dark = false;
    const graphs = {};          // id del contenitore -> { cy, view, mode }

    function store(key, value) {
        try {
            if (value === undefined) return localStorage.getItem(key);
            if (value === null) localStorage.removeItem(key); else localStorage.setItem(key, value);
        } catch (e) { /* localStorage non disponibile */ }
        return null;
    }

    // Trascinamento con il mouse: durante il drag gli iframe (PDF.js) non catturano gli eventi.
    function drag(handle, onMove, onEnd) {
        handle.addEventListener('mousedown', function (e) {
            e.preventDefault();
            document.body.classList.add('zr-dragging');
            const move = ev => onMove(ev);
            const up = ev => {
                document.removeEventListener('mousemove', move);
                document.removeEventListener('mouseup', up);
                document.body.classList.remove('zr-dragging');
                onEnd(ev);
            };
            document.addEventListener('mousemove', move);
            document.addEventListener('mouseup', up);
        });
    }

    // ---- router: i link nelle note e nelle risposte ----
    document.addEventListener('click', function (e) {
        if (!router || e.defaultPrevented || e.button !== 0) return;
        const a = e.target.closest && e.target.closest('a[href]');
        if (!a) return;
        const href = a.href;
        if (href.startsWith(NOTE_LINK)) {
            e.preventDefault();
            const u = new URL(href);
            router.invokeMethodAsync('OpenNote', u.searchParams.get('name') || '', u.searchParams.get('anchor') || '');
        } else if (/^(https?|mailto|tel):/i.test(href) && a.origin !== location.origin) {
            e.preventDefault();
            router.invokeMethodAsync('OpenExternal', href);
        }
    }, true);

    // PDF.js: il viewer vuoto non apre il PDF dimostrativo; i documenti arrivano da openPdf.
    document.addEventListener('webviewerloaded', function (e) {
        try {
            e.detail.source.PDFViewerApplicationOptions.set('disablePreferences', true);
            e.detail.source.PDFViewerApplicationOptions.set('defaultUrl', '');
        } catch (x) { /* altro viewer */ }
    });

    function mermaidRun(root) {
        if (!window.mermaid) return Promise.resolve();
        const nodes = Array.from((root || document).querySelectorAll('.mermaid:not([data-processed])'));
        if (nodes.length === 0) return Promise.resolve();
        return mermaid.run({ nodes: nodes, suppressErrors: true }).catch(() => { });
    }

    function initMermaid() {
        if (window.mermaid) mermaid.initialize({ startOnLoad: false, securityLevel: 'loose', theme: dark ? 'dark' : 'default' });
    }

    function headingSlug(text) {
        let s = '';
        for (const ch of text.trim()) {
            const lower = ch.toLowerCase();
            if (/[\p{L}\p{N}]/u.test(lower)) s += lower;
            else if ((ch === ' ' || ch === '-' || ch === '_') && s.length > 0 && !s.endsWith('-')) s += '-';
        }
        return s.replace(/-+$/, '');
    }

    // Dopo il render di una nota: diagrammi, scheda nuova in cima, ancora in vista.
    function postRender(article, anchor) {
        if (!article.dataset.zrShown) {
            article.dataset.zrShown = '1';
            const scroller = article.closest('.note-scroll');
            if (scroller) scroller.scrollTop = 0;
        }
        if (anchor) {
            // L'ancora è l'id del titolo o il suo testo (wikilink [[Nota#Titolo]]): id come HeadingSlug.Make.
            const target = article.querySelector('#' + CSS.escape(anchor)) || article.querySelector('#' + CSS.escape(headingSlug(anchor)));
            if (target) target.scrollIntoView({ block: 'start' });
        }
        return mermaidRun(article);
    }

    function graphColor(idx) {
        const palette = ['#4e79a7', '#f28e2b', '#59a14f', '#e15759', '#76b7b2', '#edc948',
            '#b07aa1', '#ff9da7', '#9c755f', '#8cd17d', '#499894', '#d37295'];
        return palette[Math.abs(idx || 0) % palette.length];
    }

    function graphStyle() {
        const text = dark ? '#ddd6cc' : '#3b352c';
        const bg = dark ? '#1e1a14' : '#fbf8f3';
        return [
            { selector: 'node', style: {
                'background-color': n => graphColor(n.data('famIdx')),
                'width': n => 10 + Math.min(n.data('degree') || 0, 20) * 1.5,
                'height': n => 10 + Math.min(n.data('degree') || 0, 20) * 1.5,
                'label': '', 'font-size': 10, 'color': text,
                'text-outline-color': bg, 'text-outline-width': 2, 'text-valign': 'bottom', 'text-margin-y': 3 } },
            { selector: 'node[kind = "pdf"]', style: { 'shape': 'round-rectangle' } },
            { selector: 'node[kind = "image"]', style: { 'shape': 'diamond' } },
            { selector: 'node.label, node.match, node.focus, node:selected', style: { 'label': 'data(label)' } },
            { selector: 'node.focus', style: { 'border-width': 3, 'border-color': text } },
            { selector: 'node.match', style: { 'border-width': 3, 'border-color': '#e15759' } },
            { selector: 'edge', style: { 'width': 1.2, 'line-color': dark ? '#6b6256' : '#b9b0a3', 'curve-style': 'straight', 'opacity': 0.8 } },
            { selector: 'edge[kind = "semantic"]', style: { 'line-style': 'dashed', 'line-color': '#76b7b2' } },
            { selector: 'edge[kind = "embed"]', style: { 'line-style': 'dotted', 'line-color': '#f28e2b' } },
            { selector: 'edge[kind = "proxy"]', style: { 'line-color': '#b07aa1', 'width': 2 } },
            { selector: '.faded', style: { 'opacity': 0.12 } },
        ];
    }

    // Applica i filtri della vista: tipi di arco e di nodo, isolati, etichette.
    function applyGraphView(g) {
        const v = g.view;
        g.cy.batch(() => {
            g.cy.nodes().forEach(n => n.style('display', v.nodes[n.data('kind')] === false ? 'none' : 'element'));
            g.cy.edges().forEach(e => {
                const on = v.edges[e.data('kind')] !== false
                    && e.source().style('display') !== 'none' && e.target().style('display') !== 'none';
                e.style('display', on ? 'element' : 'none');
            });
            if (!v.isolated) {
                g.cy.nodes().forEach(n => {
                    if (n.style('display') !== 'none' && !n.hasClass('focus')
                        && n.connectedEdges().filter(e => e.style('display') !== 'none').length === 0)
                        n.style('display', 'none');
                });
            }
            g.cy.nodes().forEach(n => n.toggleClass('label', !!v.labels || (n.data('degree') || 0) >= 6 || g.mode === 'local'));
        });
    }

    function visibleEles(g) {
        return g.cy.elements().filter(el => el.style('display') !== 'none');
    }

    function clearHighlight(g) {
        g.cy.elements().removeClass('faded match');
    }

    function highlight(g, node) {
        clearHighlight(g);
        const keep = node.closedNeighborhood();
        g.cy.elements().not(keep).addClass('faded');
    }

    window.zenrelix = {
        setRouter: function (ref) { router = ref; },

        setTheme: function (isDark) {
            dark = !!isDark;
            document.documentElement.classList.toggle('dark', dark);
            initMermaid();
            Object.values(graphs).forEach(g => g.cy.style(graphStyle()));
        },

        renderNote: function (anchor) {
            return Promise.all(Array.from(document.querySelectorAll('article.note')).map(a => postRender(a, anchor)));
        },

        renderNoteInto: function (el) { return el ? postRender(el, null) : null; },

        runMermaidAll: function () { return mermaidRun(document); },

        // ---- PDF.js (iframe pdfjs/web/viewer.html) ----
        openPdf: async function (frame, url, page) {
            const app = await pdfApp(frame);
            if (!app || !url) return;
            app.initialBookmark = page > 0 ? 'page=' + page : null;
            await app.open({ url: url });
        },

        pdfGoto: async function (frame, page) {
            const app = await pdfApp(frame);
            if (app && app.pdfDocument && page > 0) app.page = page;
        },

        // Disegno sopra, descrizione sotto: la maniglia regola l'altezza del disegno.
        initTavolaSplit: function (handle) {
            if (!handle || handle.dataset.zrInit) return;
            handle.dataset.zrInit = '1';
            const body = handle.closest('.doc-body');
            const apply = h => body.style.setProperty('--tavola-h', h ? h + 'px' : null);
            apply(store('zenrelix.tavolaSplit'));
            drag(handle, e => {
                const r = body.getBoundingClientRect();
                apply(Math.round(Math.max(120, Math.min(r.height - 120, e.clientY - r.top))));
            }, () => store('zenrelix.tavolaSplit', parseInt(body.style.getPropertyValue('--tavola-h')) || null));
            handle.addEventListener('dblclick', () => { apply(null); store('zenrelix.tavolaSplit', null); });
        },

        // ---- composer della chat ----
        scrollToEnd: function (el) { if (el) el.scrollTop = el.scrollHeight; },

        initComposerPaste: function (el, ref) {
            if (!el) return;
            el._zrRef = ref;
            if (el._zrPaste) return;
            el._zrPaste = true;
            el.addEventListener('paste', function (e) {
                const items = Array.from((e.clipboardData && e.clipboardData.items) || [])
                    .filter(i => i.kind === 'file' && i.type.startsWith('image/'));
                if (items.length === 0) return;
                e.preventDefault();
                items.forEach(i => {
                    const reader = new FileReader();
                    reader.onload = () => {
                        const data = String(reader.result);
                        el._zrRef.invokeMethodAsync('OnImagePasted', data.substring(data.indexOf(',') + 1), i.type);
                    };
                    reader.readAsDataURL(i.getAsFile());
                });
            });
        },

        autosizeComposer: function (el) {
            if (!el) return;
            const fit = () => { el.style.height = 'auto'; el.style.height = Math.min(el.scrollHeight, 200) + 'px'; };
            if (!el._zrAutosize) { el._zrAutosize = true; el.addEventListener('input', fit); }
            fit();
        },

        toast: function (msg) {
            if (!msg) return;
            const t = document.createElement('div');
            t.className = 'toast';
            t.textContent = msg;
            document.body.appendChild(t);
            setTimeout(() => t.remove(), 3500);
        },

        scrollToId: function (id) {
            const el = document.getElementById(id);
            if (el) el.scrollIntoView({ behavior: 'smooth', block: 'start' });
        },

        scrollToResult: function (slug) {
            const el = document.querySelector('.result-card[data-slug="' + CSS.escape(slug) + '"]');
            if (el) el.scrollIntoView({ block: 'center' });
        },

        // ---- stampa e condivisione della chat ----
        // Documento completo in un iframe nascosto; si stampa quando immagini e mermaid sono pronti.
        printHtml: function (html) {
            return new Promise(resolve => {
                const f = document.createElement('iframe');
                f.className = 'print-frame';
                f.srcdoc = html;
                f.onload = () => {
                    const start = Date.now();
                    (function wait() {
                        const w = f.contentWindow;
                        if (!w.__zenrelixReady && Date.now() - start < 7000) return setTimeout(wait, 50);
                        w.focus();
                        w.print();
                        setTimeout(() => f.remove(), 1000);
                        resolve();
                    })();
                };
                document.body.appendChild(f);
            });
        },

        shareOrDownloadPdf: async function (title, url) {
            const res = await fetch(url);
            if (!res.ok) { window.zenrelix.toast('PDF non disponibile.'); return; }
            const blob = await res.blob();
            const name = ((title || '').trim().replace(/[^\p{L}\p{N} _-]/gu, '_').trim().substring(0, 60).trim() || 'chat') + '.pdf';
            const file = new File([blob], name, { type: 'application/pdf' });
            if (navigator.canShare && navigator.canShare({ files: [file] })) {
                try { await navigator.share({ files: [file], title: title }); return; }
                catch (e) { if (e && e.name === 'AbortError') return; }
            }
            const a = document.createElement('a');
            a.href = URL.createObjectURL(blob);
            a.download = name;
            document.body.appendChild(a);
            a.click();
            a.remove();
            setTimeout(() => URL.revokeObjectURL(a.href), 10000);
        },

        // ---- lightbox: { src, title?, caption?, proxySlug? } ----
        // Dalla galleria caption è lo slug della scheda della foto; dal lettore la didascalia.
        openLightbox: function (o) {
            if (!o || !o.src) return;
            const proxy = o.proxySlug || (o.title ? o.caption : null);
            const box = document.createElement('div');
            box.className = 'lightbox';
            const img = document.createElement('img');
            img.className = 'lightbox-img';
            img.src = o.src;
            img.alt = o.title || o.caption || '';
            const bar = document.createElement('div');
            bar.className = 'lightbox-bar';
            const cap = document.createElement('span');
            cap.className = 'lightbox-caption';
            cap.textContent = o.title || o.caption || '';
            bar.appendChild(cap);
            const close = () => { box.remove(); document.removeEventListener('keydown', key); };
            const key = e => { if (e.key === 'Escape') close(); };
            if (proxy && router) {
                const open = document.createElement('button');
                open.className = 'lightbox-open';
                open.textContent = 'Apri la scheda';
                open.onclick = e => { e.stopPropagation(); close(); router.invokeMethodAsync('OpenNote', proxy, ''); };
                bar.appendChild(open);
            }
            box.append(img, bar);
            box.addEventListener('click', e => { if (e.target !== img) close(); });
            document.addEventListener('keydown', key);
            document.body.appendChild(box);
        },

        // ---- grafo (cytoscape + fcose) ----
        // opts: { scope: "global", view: {...} } dalla pagina Grafo, { mode: "local" } dal grafo locale.
        loadGraph: function (id, dto, focus, opts) {
            const container = document.getElementById(id);
            if (!container || !window.cytoscape) return;
            if (graphs[id]) graphs[id].cy.destroy();
            opts = opts || {};
            const v = opts.view || {};
            const local = opts.mode === 'local';
            const g = {
                mode: local ? 'local' : 'global',
                view: {
                    edges: Object.assign({}, v.edges), nodes: Object.assign({}, v.nodes),
                    isolated: local || !!v.isolated, labels: !!v.labels,
                },
            };
            const nodes = dto.nodes || [];
            const ids = new Set(nodes.map(n => n.data.id));
            g.cy = cytoscape({
                container: container,
                elements: { nodes: nodes, edges: (dto.edges || []).filter(e => ids.has(e.data.source) && ids.has(e.data.target)) },
                style: graphStyle(),
                layout: { name: 'preset' },
                minZoom: 0.05, maxZoom: 2,
            });
            graphs[id] = g;
            if (focus) g.cy.getElementById(focus).addClass('focus');
            applyGraphView(g);
            if (g.cy.nodes().length > 1) {
                g.cy.layout({ name: window.cytoscapeFcose ? 'fcose' : 'cose', randomize: false, animate: false,
                    quality: 'default', nodeRepulsion: 6000, idealEdgeLength: 70, fit: true, padding: 30 }).run();
            }
            g.cy.fit(visibleEles(g), 30);

            g.cy.on('tap', 'node', e => {
                const n = e.target;
                const ctrl = e.originalEvent && (e.originalEvent.ctrlKey || e.originalEvent.metaKey);
                if (ctrl && router) router.invokeMethodAsync('OpenNote', n.id(), '');
                else highlight(g, n);
            });
            g.cy.on('tap', e => { if (e.target === g.cy) clearHighlight(g); });
            g.cy.on('dbltap', 'node', e => {
                if (!router) return;
                if (local) { router.invokeMethodAsync('OpenNote', e.target.id(), ''); return; }
                router.invokeMethodAsync('OpenNoteFrom', e.target.id(), 'graph', 'Grafo')
                    .then(() => { if (window.Blazor) Blazor.navigateTo('reader'); });
            });
            g.cy.on('dbltap', e => { if (e.target === g.cy) window.zenrelix.resetGraphView(id); });
        },

        // Aree (famiglie) dei nodi visibili, con colore e conteggio: la legenda sopra il grafo.
        areaLegend: function (id) {
            const g = graphs[id];
            if (!g) return [];
            const byFam = {};
            g.cy.nodes().forEach(n => {
                if (n.style('display') === 'none') return;
                const fam = n.data('family');
                if (!fam) return;
                const idx = n.data('famIdx') || 0;
                (byFam[fam] = byFam[fam] || { family: fam, index: idx, color: graphColor(idx), count: 0 }).count++;
            });
            return Object.values(byFam).sort((a, b) => b.count - a.count || a.index - b.index);
        },

        toggleGraphNodes: function (id, kind, show) {
            const g = graphs[id];
            if (g) { g.view.nodes[kind] = !!show; applyGraphView(g); }
        },

        toggleGraphEdges: function (id, kind, show) {
            const g = graphs[id];
            if (g) { g.view.edges[kind] = !!show; applyGraphView(g); }
        },

        toggleGraphIsolated: function (id, show) {
            const g = graphs[id];
            if (g) { g.view.isolated = !!show; applyGraphView(g); }
        },

        toggleGraphLabels: function (id, all) {
            const g = graphs[id];
            if (g) { g.view.labels = !!all; applyGraphView(g); }
        },

        searchGraph: function (id, query) {
            const g = graphs[id];
            if (!g) return;
            clearHighlight(g);
            const q = (query || '').trim().toLowerCase();
            if (!q) return;
            const hits = g.cy.nodes().filter(n => n.style('display') !== 'none'
                && String(n.data('label') || '').toLowerCase().includes(q));
            if (hits.length === 0) return;
            hits.addClass('match');
            g.cy.elements().not(hits).addClass('faded');
            g.cy.animate({ fit: { eles: hits, padding: 60 }, duration: 250 });
        },

        resetGraphView: function (id) {
            const g = graphs[id];
            if (!g) return;
            clearHighlight(g);
            g.cy.fit(visibleEles(g), 30);
        },

        // ---- pannello laterale del lettore: larghezza ricordata ----
        applyViewerWidth: function () {
            const w = store('zenrelix.viewerWidth');
            document.documentElement.style.setProperty('--viewer-w', w ? w + 'px' : null);
        },

        initViewerResize: function (handle) {
            if (!handle || handle.dataset.zrInit) return;
            handle.dataset.zrInit = '1';
            const root = document.documentElement;
            drag(handle, e => {
                const w = Math.round(Math.max(320, Math.min(window.innerWidth - 360, window.innerWidth - e.clientX)));
                root.style.setProperty('--viewer-w', w + 'px');
            }, () => store('zenrelix.viewerWidth', parseInt(root.style.getPropertyValue('--viewer-w')) || null));
            handle.addEventListener('dblclick', () => {
                store('zenrelix.viewerWidth', null);
                root.style.removeProperty('--viewer-w');
            });
        },

        // ---- trova nella nota ----
        findInNote: function (query) {
            window.zenrelix.clearFind();
            const q = (query || '').toLowerCase();
            if (!q) return 0;
            const hits = [];
            document.querySelectorAll('article.note').forEach(article => {
                if (!article.offsetParent) return;
                const walker = document.createTreeWalker(article, NodeFilter.SHOW_TEXT, {
                    acceptNode: t => t.parentNode !== article && !t.parentNode.closest('svg,script,style')
                        ? NodeFilter.FILTER_ACCEPT : NodeFilter.FILTER_REJECT,
                });
                const texts = [];
                while (walker.nextNode()) texts.push(walker.currentNode);
                texts.forEach(t => {
                    let node = t;
                    let i;
                    while (node && (i = node.nodeValue.toLowerCase().indexOf(q)) >= 0) {
                        const match = node.splitText(i);
                        node = match.splitText(q.length);
                        const mark = document.createElement('mark');
                        mark.className = 'find-hit';
                        match.parentNode.replaceChild(mark, match);
                        mark.appendChild(match);
                        hits.push(mark);
                    }
                });
            });
            find.hits = hits;
            find.index = -1;
            if (hits.length > 0) window.zenrelix.findNext(1);
            return hits.length;
        },

        findNext: function (dir) {
            const hits = find.hits;
            if (hits.length === 0) return;
            if (find.index >= 0) hits[find.index].classList.remove('find-current');
            find.index = (find.index + (dir < 0 ? -1 : 1) + hits.length) % hits.length;
            const cur = hits[find.index];
            cur.classList.add('find-current');
            cur.scrollIntoView({ block: 'center' });
        },

        clearFind: function () {
            find.hits.forEach(mark => {
                const parent = mark.parentNode;
                if (!parent) return;
                parent.replaceChild(document.createTextNode(mark.textContent), mark);
                parent.normalize();
            });
            find.hits = [];
            find.index = -1;
        },

        // ---- schede: trascinate fuori dalla finestra si staccano (solo desktop) ----
        initTabDrag: function (strip, ref) {
            if (!strip) return;
            strip._zrRef = ref;
            if (strip._zrDrag) return;
            strip._zrDrag = true;
            strip.addEventListener('dragstart', e => {
                const tab = e.target.closest('.tab');
                if (tab) e.dataTransfer.setData('text/plain', tab.dataset.slug || '');
            });
            strip.addEventListener('dragend', e => {
                const tab = e.target.closest('.tab');
                if (tab) strip._zrRef.invokeMethodAsync('OnTabDragOut', tab.dataset.slug || '', e.screenX, e.screenY);
            });
        },

        // ---- vista della tavola ricordata tra le sessioni ----
        tavolaViewGet: function () { return store('zenrelix.tavolaView'); },
        tavolaViewSet: function (view) { store('zenrelix.tavolaView', view); },
    };

    const find = { hits: [], index: -1 };

    // Il viewer PDF.js nell'iframe, pronto (inizializzato); null se l'iframe sparisce.
    function pdfApp(frame) {
        return new Promise(resolve => {
            (function wait() {
                if (!frame || !frame.isConnected) return resolve(null);
                const app = frame.contentWindow && frame.contentWindow.PDFViewerApplication;
                if (app && app.initializedPromise) app.initializedPromise.then(() => resolve(app));
                else setTimeout(wait, 50);
            })();
        });
    }

    initMermaid();
})();
