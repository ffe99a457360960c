// Stand-in for Google's reCAPTCHA script (https://www.google.com/recaptcha/api.js), which can't be
// had here. Tests and manual runs serve it in that URL's place through the browser's request
// routing. It holds the grecaptcha members the library calls: with render=explicit a checkbox
// widget (v2) whose iframe carries its language as hl=, with render=<site key> a badge (v3) and
// tokens for that key. Tokens are made from the site key, the widget or action, and a counter.
(() => {
    const script = document.currentScript;
    const query = new URL(script.src).searchParams;
    const render = query.get('render') || 'onload';
    const language = query.get('hl') || 'en';
    const theme = query.get('theme') || 'light';
    const widgets = [];
    let issued = 0;

    const makeToken = (siteKey, source) => btoa(`${siteKey}|${source}|${++issued}|${Date.now()}`);

    function paint(element, themeName) {
        element.dataset.theme = themeName;
        Object.assign(element.style, themeName === 'dark'
            ? { background: '#222', color: '#fff' }
            : { background: '#f9f9f9', color: '#000' });
        element.style.border = '1px solid #d3d3d3';
        element.style.padding = '8px';
    }

    // The frame shows the language its src names, as Google's frame is shown in it.
    function frame(hl) {
        const iframe = document.createElement('iframe');
        iframe.title = 'reCAPTCHA';
        iframe.style.cssText = 'height:2em;width:6em;border:0;vertical-align:middle';
        iframe.onload = () => {
            iframe.contentDocument.body.textContent = 'hl=' + new URL(iframe.src).searchParams.get('hl');
        };
        iframe.src = 'about:blank?hl=' + encodeURIComponent(hl);
        return iframe;
    }

    function widget(id) {
        if (!Number.isInteger(id) || !(id in widgets)) {
            throw new Error('No reCAPTCHA widget with the id ' + id);
        }
        return widgets[id];
    }

    window.grecaptcha = {
        ready(callback) {
            setTimeout(callback);
        },
        render(container, params) {
            const element = typeof container === 'string' ? document.getElementById(container) : container;
            const id = widgets.length;
            const box = document.createElement('label');
            const checkbox = document.createElement('input');
            checkbox.type = 'checkbox';
            box.append(checkbox, " I'm not a robot ", frame(params.hl || language));
            paint(box, params.theme || theme);
            const state = { checkbox, response: '' };
            checkbox.onchange = () => {
                if (checkbox.checked) {
                    state.response = makeToken(params.sitekey, id);
                    params.callback?.(state.response);
                } else {
                    state.response = '';
                    params['expired-callback']?.();
                }
            };
            widgets.push(state);
            element.append(box);
            return id;
        },
        reset(id = 0) {
            const state = widget(id);
            state.response = '';
            state.checkbox.checked = false;
        },
        getResponse(id = 0) {
            return widget(id).response;
        },
        execute(siteKey, options) {
            if (siteKey !== render) {
                return Promise.reject(new Error('The site key ' + siteKey + ' is not the one api.js was loaded with'));
            }
            return Promise.resolve(makeToken(siteKey, options?.action));
        }
    };

    if (render === 'explicit' || render === 'onload') {
        return;
    }

    const position = query.get('badge') || 'bottomright';
    const badge = document.createElement('div');
    badge.className = 'grecaptcha-badge';
    badge.dataset.style = position;
    badge.append('reCAPTCHA ', frame(language));
    paint(badge, theme);
    if (position !== 'inline') {
        Object.assign(badge.style, { position: 'fixed', bottom: '14px' }, position === 'bottomleft' ? { left: '0' } : { right: '0' });
    }
    document.body.append(badge);

    // Buttons with class g-recaptcha and data-callback get a fresh token in that global function.
    document.addEventListener('click', event => {
        const button = event.target.closest?.('.g-recaptcha[data-callback]');
        if (button && script.isConnected) {
            window[button.dataset.callback]?.(makeToken(button.dataset.sitekey || render, button.dataset.action));
        }
    });
})();
