// Renders hCaptcha widgets for the HCaptcha component and passes their events to it.

const dotNetRefs = new Map();

function whenLoaded() {
    return new Promise(resolve => {
        const check = () => window.hcaptcha ? resolve(window.hcaptcha) : setTimeout(check, 50);
        check();
    });
}

export async function renderHCaptcha(dotNetRef, elementId, siteKey, culture) {
    const hcaptcha = await whenLoaded();
    const container = document.getElementById(elementId).querySelector('.h-captcha');
    const widgetId = hcaptcha.render(container, {
        sitekey: siteKey,
        hl: culture,
        theme: container.dataset.theme,
        size: container.dataset.size,
        callback: token => dotNetRefs.get(widgetId)?.invokeMethodAsync('CallbackOnSuccess', token),
        'expired-callback': () => dotNetRefs.get(widgetId)?.invokeMethodAsync('CallbackOnExpired')
    });
    dotNetRefs.set(widgetId, dotNetRef);
    return JSON.stringify({ result: true, widgetId: widgetId });
}

export function resetHCaptcha(id) {
    window.hcaptcha.reset(id);
}

export function unregisterHCaptchaEvents(id) {
    dotNetRefs.delete(id);
}
