/* site.js: carga de vistas parciales, posts, alertas, grillas y combos (JavaScript plano). */
(function () {
    'use strict';
    var du = window.du = {};
    du.current = null; // url de la pantalla actual (#container)

    function $(t) { return typeof t === 'string' ? document.querySelector(t) : t; }
    function hdr() { return { 'X-Requested-With': 'XMLHttpRequest' }; }

    // Elementos de root que coinciden con sel y no están dentro de otro [data-partial] de root.
    function own(root, sel) {
        return Array.prototype.filter.call(root.querySelectorAll(sel), function (e) {
            var p = e.parentElement && e.parentElement.closest('[data-partial]');
            return !p || p === root || !root.contains(p);
        });
    }

    // Propiedad sin distinguir mayúsculas (Id / id), admite "a.b".
    du.prop = function (obj, name) {
        return String(name).split('.').reduce(function (o, n) {
            if (o == null) return undefined;
            if (n in Object(o)) return o[n];
            var l = n.toLowerCase();
            for (var k in o) if (k.toLowerCase() === l) return o[k];
            return undefined;
        }, obj);
    };

    // Formato de celdas; una pantalla puede reemplazar du.format.
    du.format = function (v) {
        if (v === null || v === undefined) return '';
        if (v === true) return 'Sí';
        if (v === false) return 'No';
        if (typeof v === 'string' && /^\d{4}-\d{2}-\d{2}T/.test(v)) {
            return v.substr(8, 2) + '/' + v.substr(5, 2) + '/' + v.substr(0, 4);
        }
        return String(v);
    };

    function parse(text, status) {
        try {
            var j = JSON.parse(text);
            return (j !== null && typeof j === 'object') ? j : { value: j };
        } catch (e) {
            return { success: false, status: status, text: text };
        }
    }

    du.getJson = function (url) {
        return fetch(url, { credentials: 'same-origin', headers: hdr() })
            .then(function (r) { return r.text().then(function (t) { return parse(t, r.status); }); })
            .catch(function (e) { return { success: false, error: String(e) }; });
    };

    // ---------- alertas ----------
    // Sólo reemplaza el área si hay alertas nuevas (así un reload no borra el mensaje de un post).
    du.alerts = function () {
        return fetch('/Home/CargarAlertas', { credentials: 'same-origin', headers: hdr() })
            .then(function (r) { return r.text(); })
            .then(function (html) {
                if (!html.trim()) return;
                var m = $('#modal');
                var t = (m && m.open) ? $('#modalAlertas') : $('#alertas');
                if (t) t.innerHTML = html;
            })
            .catch(function () { });
    };

    // ---------- carga de parciales ----------
    function runScripts(root) {
        own(root, 'script').forEach(function (old) {
            var s = document.createElement('script');
            for (var i = 0; i < old.attributes.length; i++) s.setAttribute(old.attributes[i].name, old.attributes[i].value);
            var type = (old.getAttribute('type') || '').toLowerCase();
            // en un bloque: let/const no chocan al recargar la pantalla; function y var siguen globales
            s.text = (!old.src && (type === '' || type === 'text/javascript')) ? '{\n' + old.text + '\n}' : old.text;
            old.parentNode.replaceChild(s, old);
        });
    }

    function init(root) {
        runScripts(root);
        var jobs = [];
        own(root, 'input[data-combo]').forEach(setupCombo);
        own(root, '[data-partial]').forEach(function (p) {
            if (p !== root) jobs.push(loadInto(p.getAttribute('data-partial'), p));
        });
        own(root, 'table[data-grid]').forEach(function (tb) { jobs.push(du.grid(tb)); });
        return Promise.all(jobs).then(function () {
            root.dispatchEvent(new CustomEvent('du:loaded', { bubbles: true }));
            return root;
        });
    }

    function loadInto(url, t) {
        return fetch(url, { credentials: 'same-origin', headers: hdr() })
            .then(function (r) { return r.text().then(function (txt) { return { ok: r.ok, status: r.status, txt: txt }; }); })
            .catch(function () { return { ok: false, status: 0, txt: '' }; })
            .then(function (r) {
                if (!r.txt.trim() || /<html[\s>]/i.test(r.txt)) {
                    t.innerHTML = '<div class="alert alert-error">No se pudo cargar la pantalla (' + r.status + ').</div>';
                    return t;
                }
                t.innerHTML = r.txt;
                return init(t);
            });
    }

    du.load = function (url, target) {
        var t = $(target || '#container');
        if (!t) return Promise.resolve(null);
        if (t.id === 'container') du.current = url;
        return loadInto(url, t).then(function (x) { return du.alerts().then(function () { return x; }); });
    };

    du.reload = function () {
        return du.current ? du.load(du.current) : Promise.resolve(null);
    };

    // ---------- modal ----------
    du.modal = function (url) {
        var d = $('#modal');
        $('#modalAlertas').innerHTML = '';
        return loadInto(url, $('#modalBody')).then(function (x) {
            if (!d.open) d.showModal();
            return du.alerts().then(function () { return x; });
        });
    };

    du.closeModal = function () {
        var d = $('#modal');
        if (d && d.open) d.close();
    };

    // ---------- posts ----------
    function append(fd, name, v) {
        if (v === undefined) return;
        if (v === null) { fd.append(name, ''); return; }
        if (v instanceof Blob) { fd.append(name, v); return; }
        if (typeof FileList !== 'undefined' && v instanceof FileList) {
            for (var i = 0; i < v.length; i++) fd.append(name, v[i]);
            return;
        }
        if (v instanceof Date) { fd.append(name, v.toISOString()); return; }
        if (Array.isArray(v)) { v.forEach(function (x, i) { append(fd, name + '[' + i + ']', x); }); return; }
        if (typeof v === 'object') {
            Object.keys(v).forEach(function (k) { append(fd, name ? name + '.' + k : k, v[k]); });
            return;
        }
        fd.append(name, String(v));
    }

    du.formData = function (data) {
        if (data instanceof FormData) return data;
        if (data instanceof HTMLFormElement) return new FormData(data);
        var fd = new FormData();
        append(fd, '', data || {});
        return fd;
    };

    function send(url, body, headers) {
        return fetch(url, { method: 'POST', credentials: 'same-origin', headers: headers, body: body })
            .then(function (r) { return r.text().then(function (t) { return parse(t, r.status); }); })
            .catch(function (e) { return { success: false, error: String(e) }; })
            .then(function (j) { return du.alerts().then(function () { return j; }); });
    }

    du.post = function (url, data) { return send(url, du.formData(data), hdr()); };

    // Para acciones con [FromBody]
    du.postJson = function (url, obj) {
        var h = hdr(); h['Content-Type'] = 'application/json';
        return send(url, JSON.stringify(obj), h);
    };

    du.ok = function (j) {
        return !!j && (j.success === true || j.result === true || j.hasError === true);
    };

    // ---------- grillas ----------
    du.grid = function (table, url) {
        table = $(table);
        if (url) table.setAttribute('data-grid', url);
        url = table.getAttribute('data-grid');
        var cols = (table.getAttribute('data-columns') || '').split(',')
            .map(function (c) { return c.trim(); }).filter(Boolean);
        if (!table.tHead && cols.length) {
            var hr = table.createTHead().insertRow();
            cols.forEach(function (c) { var th = document.createElement('th'); th.textContent = c; hr.appendChild(th); });
        }
        return du.getJson(url).then(function (j) {
            var rows = Array.isArray(j) ? j : (du.prop(j, 'data') || []);
            var tb = table.tBodies[0] || table.createTBody();
            tb.innerHTML = '';
            if (!rows.length) {
                var c = tb.insertRow().insertCell();
                c.colSpan = Math.max(cols.length, 1);
                c.textContent = 'Sin datos';
            }
            rows.forEach(function (item) {
                var tr = tb.insertRow();
                tr.setAttribute('data-item', JSON.stringify(item));
                tr.item = item;
                cols.forEach(function (col) {
                    var v = du.prop(item, col);
                    var td = tr.insertCell();
                    td.textContent = du.format(v, col, item);
                    if (typeof v === 'number') td.className = 'num';
                });
            });
            table.dispatchEvent(new CustomEvent('du:grid', { bubbles: true, detail: { rows: rows, json: j } }));
            return rows;
        });
    };

    // Item de la fila que contiene al elemento
    du.item = function (el) {
        var tr = el && el.closest('tr[data-item]');
        return tr ? (tr.item || JSON.parse(tr.getAttribute('data-item'))) : null;
    };

    // ---------- combos de búsqueda ----------
    function setupCombo(inp) {
        if (inp._combo) return;
        var name = inp.getAttribute('name') || inp.getAttribute('data-name') || '';
        var hidden = document.createElement('input');
        hidden.type = 'hidden';
        hidden.name = name;
        hidden.value = inp.getAttribute('data-value') || '';
        inp.removeAttribute('name');
        inp.setAttribute('data-name', name);
        inp.setAttribute('autocomplete', 'off');
        var dl = document.createElement('datalist');
        dl.id = 'dl-' + Math.random().toString(36).slice(2);
        inp.setAttribute('list', dl.id);
        inp.parentNode.insertBefore(hidden, inp.nextSibling);
        inp.parentNode.insertBefore(dl, hidden.nextSibling);
        inp._combo = { hidden: hidden, list: dl, items: {}, timer: null };
    }

    function comboInput(inp) {
        setupCombo(inp);
        var c = inp._combo, text = inp.value;
        var item = c.items[text];
        c.hidden.value = item ? du.prop(item, 'Id') : '';
        inp.dataset.id = c.hidden.value;
        if (item) {
            inp.dispatchEvent(new CustomEvent('du:combo', { bubbles: true, detail: { id: c.hidden.value, text: text, item: item } }));
            return;
        }
        clearTimeout(c.timer);
        if (text.trim().length < 2) return;
        c.timer = setTimeout(function () {
            var url = inp.getAttribute('data-combo');
            url += (url.indexOf('?') < 0 ? '?' : '&') + 'q=' + encodeURIComponent(text.trim());
            du.getJson(url).then(function (j) {
                var list = du.prop(j, 'data') || du.prop(j, 'ArrayStatements') || [];
                c.items = {};
                c.list.innerHTML = '';
                list.forEach(function (x) {
                    var d = String(du.prop(x, 'Descripcion'));
                    c.items[d] = x;
                    var o = document.createElement('option');
                    o.value = d;
                    c.list.appendChild(o);
                });
            });
        }, 250);
    }

    // ---------- descargas ----------
    du.download = function (url) {
        var a = document.createElement('a');
        a.href = url;
        a.download = '';
        a.className = 'hidden';
        document.body.appendChild(a);
        a.click();
        a.remove();
        setTimeout(du.alerts, 1500); // alertas de error que haya dejado la descarga
    };

    // ---------- eventos delegados ----------
    function afterOk(el, j) {
        var ev = new CustomEvent('du:posted', { bubbles: true, cancelable: true, detail: j });
        if (!el.dispatchEvent(ev) || !du.ok(j)) return;
        if (el.closest('#modal')) du.closeModal();
        du.reload();
    }

    document.addEventListener('click', function (e) {
        var el = e.target.closest ? e.target.closest('[data-load],[data-modal],[data-confirm-post],[data-close-modal],[data-download]') : null;
        if (!el) {
            var al = e.target.closest && e.target.closest('.alert');
            if (al && al.parentNode && (al.parentNode.id === 'alertas' || al.parentNode.id === 'modalAlertas')) al.remove();
            return;
        }
        e.preventDefault();
        if (el.hasAttribute('data-load')) {
            var target = el.getAttribute('data-target') || '#container';
            if (target === '#container') $('#alertas').innerHTML = '';
            du.load(el.getAttribute('data-load'), target);
        } else if (el.hasAttribute('data-modal')) {
            du.modal(el.getAttribute('data-modal'));
        } else if (el.hasAttribute('data-confirm-post')) {
            var msg = el.getAttribute('data-confirm');
            if (msg && !window.confirm(msg)) return;
            var params = el.getAttribute('data-params');
            el.disabled = true;
            du.post(el.getAttribute('data-confirm-post'), params ? JSON.parse(params) : {}).then(function (j) {
                el.disabled = false;
                afterOk(el, j);
            });
        } else if (el.hasAttribute('data-close-modal')) {
            du.closeModal();
        } else if (el.hasAttribute('data-download')) {
            du.download(el.getAttribute('data-download'));
        }
    });

    document.addEventListener('submit', function (e) {
        var f = e.target;
        if (!f.matches || !f.matches('form[data-post]')) return;
        e.preventDefault();
        var btns = f.querySelectorAll('button, input[type=submit]');
        btns.forEach(function (b) { b.disabled = true; });
        du.post(f.getAttribute('data-post'), f).then(function (j) {
            btns.forEach(function (b) { b.disabled = false; });
            afterOk(f, j);
        });
    });

    document.addEventListener('input', function (e) {
        if (e.target.matches && e.target.matches('input[data-combo]')) comboInput(e.target);
    });

    document.addEventListener('DOMContentLoaded', function () {
        var d = $('#modal');
        if (d) d.addEventListener('close', function () {
            // las alertas del modal pasan al área principal; se vacía el cuerpo
            var ma = $('#modalAlertas'), a = $('#alertas');
            if (ma && a && ma.innerHTML.trim()) a.innerHTML = ma.innerHTML;
            if (ma) ma.innerHTML = '';
            $('#modalBody').innerHTML = '';
        });
        du.alerts();
    });
})();
