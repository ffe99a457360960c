// Renders Google reCAPTCHA v2 widgets and v3 tokens for the ReCaptchaV2 and ReCaptchaV3 components.

function whenReady() {
    return new Promise(resolve => {
        const check = () => window.grecaptcha?.ready ? window.grecaptcha.ready(() => resolve(window.grecaptcha)) : setTimeout(check, 50);
        check();
    });
}

// The widget's iframe carries its language as hl= in its src; a new src reloads it in that language.
function setIframeLanguage(container, culture) {
    const iframe = container?.querySelector('iframe');
    if (iframe) {
        const src = new URL(iframe.src);
        src.searchParams.set('hl', culture);
        iframe.src = src.toString();
    }
}

export async function renderGoogleReCaptchaV2(dotNetRef, elementId, siteKey, culture) {
    const grecaptcha = await whenReady();
    const container = document.getElementById(elementId);
    const widgetId = grecaptcha.render(container, {
        sitekey: siteKey,
        hl: culture,
        theme: container.dataset.theme,
        callback: token => dotNetRef.invokeMethodAsync('CallbackOnSuccess', token),
        'expired-callback': () => dotNetRef.invokeMethodAsync('CallbackOnExpired')
    });
    return JSON.stringify({ result: true, widgetId: widgetId });
}

export function getResponseGoogleReCaptchaV2(id) {
    return window.grecaptcha.getResponse(Number(id));
}

export function resetGoogleReCaptchaV2(id) {
    window.grecaptcha.reset(Number(id));
}

export function setLanguage(selector, culture) {
    setIframeLanguage(document.querySelector(selector), culture);
}

export async function renderGoogleReCaptchaV3(dotNetRef, siteKey) {
    // The component's button names this function in data-callback.
    window.onSubmit = token => dotNetRef.invokeMethodAsync('CallbackOnSuccess', token);
    const grecaptcha = await whenReady();
    return await grecaptcha.execute(siteKey, { action: 'submit' });
}

export function setLanguageV3(badgeClass, culture) {
    setIframeLanguage(document.querySelector('.' + badgeClass), culture);
}

export function removeReCaptchaV3Badge() {
    document.querySelectorAll('.grecaptcha-badge').forEach(badge => badge.remove());
}
