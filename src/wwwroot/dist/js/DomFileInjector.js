// Adds and removes the script elements that DomFileInjector asks for.

export function loadScript(src, type, async, defer, integrity, crossOrigin, noModule, referrerPolicy, nonce, fetchPriority, tag) {
    return new Promise(resolve => {
        const script = document.createElement('script');
        const attributes = { type, integrity, crossOrigin, referrerPolicy, nonce, fetchPriority };
        for (const [name, value] of Object.entries(attributes)) {
            if (value !== null && value !== undefined) script[name] = value;
        }
        script.async = async;
        script.defer = defer;
        script.noModule = noModule;
        script.dataset.tag = tag;
        script.onload = () => resolve(true);
        script.onerror = () => resolve(false);
        script.src = src;
        document.head.appendChild(script);
    });
}

export function unloadScriptsByTag(tag) {
    document.querySelectorAll('script[data-tag]').forEach(script => {
        if (script.dataset.tag === tag) script.remove();
    });
}

export function unloadScript(src) {
    document.querySelectorAll('script[src]').forEach(script => {
        if (script.getAttribute('src') === src) script.remove();
    });
}
