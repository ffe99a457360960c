// Stand-in for hCaptcha's script (https://js.hcaptcha.com/1/api.js), which can't be had here.
// Tests and manual runs serve it in that URL's place through the browser's request routing. It
// holds the hcaptcha members the library calls: render draws a checkbox widget that shows its
// language, theme and size; checking it calls the callback with a token made from the site key,
// the widget id and a counter, unchecking it calls the expired callback. Widget ids are strings.
(() => {
    const widgets = new Map();
    let issued = 0;

    function widget(id) {
        if (!widgets.has(id)) {
            throw new Error('No hCaptcha widget with the id ' + id);
        }
        return widgets.get(id);
    }

    window.hcaptcha = {
        render(container, params) {
            const element = typeof container === 'string' ? document.getElementById(container) : container;
            const id = Math.random().toString(36).slice(2, 12);
            const theme = params.theme || 'light';
            const size = params.size || 'normal';
            const box = document.createElement('label');
            box.className = 'hcaptcha-box';
            box.dataset.theme = theme;
            box.dataset.size = size;
            box.lang = params.hl || 'en';
            box.style.cssText = (theme === 'dark' ? 'background:#333;color:#fff;' : 'background:#fafafa;color:#000;')
                + 'display:inline-block;border:1px solid #ccc;padding:8px;width:' + (size === 'compact' ? '160px' : '300px');
            const checkbox = document.createElement('input');
            checkbox.type = 'checkbox';
            box.append(checkbox, ` I am human (hCaptcha, ${box.lang}, ${theme}, ${size})`);
            checkbox.onchange = () => {
                if (checkbox.checked) {
                    params.callback?.(btoa(`${params.sitekey}|${id}|${++issued}|${Date.now()}`));
                } else {
                    params['expired-callback']?.();
                }
            };
            widgets.set(id, checkbox);
            element.append(box);
            return id;
        },
        reset(id) {
            widget(id).checked = false;
        }
    };
})();
