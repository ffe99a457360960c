/*
 * Loads the Google reCAPTCHA v3 script and a bundled interop module for ReCaptchaV3, and forwards
 * render and language calls to module functions. The script address is built per instance from the
 * site key, language, theme and badge position. For that reason RenderCaptchaAsync stores the site
 * key before initialization runs. Initialization creates the lazy module import and injects the
 * script once. DisposeAsync removes the badge, unloads the script, releases the module and clears
 * the state for a fresh start.
 */
using Jalnovik.Blazor.JSInterop;
using Microsoft.JSInterop;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnovik.Blazor.Captcha;

public class ReCaptchaV3JS : IAsyncDisposable
{
    #region Fields
    readonly IDomFileInjector domFileInjector;
    readonly IJSRuntime jsRuntime;
    /// <summary>
    /// Set only when initialization builds the script address; DisposeAsync unloads the script by
    /// it only when it is set.
    /// </summary>
    private string scriptSrc;
    private readonly string scriptSrcBase = "https://www.google.com/recaptcha/api.js?render=";
    private Lazy<Task<IJSObjectReference>> jsModuleTask;
    private bool loaderInitialized = false;
    /// <summary>
    /// Stored by RenderCaptchaAsync and null until then; read when the script address is built.
    /// </summary>
    private string siteKey;

    #endregion

    #region Constructor
    public ReCaptchaV3JS(IJSRuntime jsRuntime, IDomFileInjector domFileInjector)
    {
        this.jsRuntime = jsRuntime;
        this.domFileInjector = domFileInjector;
    }
    #endregion

    #region Methods

    /// <summary>
    /// Calls <JSInteropObject.RenderCaptchaAsync>
    /// </summary>
    public async ValueTask<string> RenderCaptchaAsync(DotNetObjectReference<ReCaptchaV3> objectReference, string siteKey, string culture = "en", string theme = "light", ReCaptchaV3Position position = ReCaptchaV3Position.BottomRight, CancellationToken cancellationToken = default)
    {
        // Must be stored before InitializeJsModuleAsync runs, because that method reads this field
        // rather than taking the key as a parameter.
        this.siteKey = siteKey;
        await InitializeJsModuleAsync(culture, theme, position, cancellationToken).ConfigureAwait(false);
        var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
        return await jsModule.InvokeAsync<string>("renderGoogleReCaptchaV3", cancellationToken, objectReference, siteKey).ConfigureAwait(false);
    }

    public async ValueTask SetCaptchaCultureAsync(string captchaContainer, string newCulture, CancellationToken cancellationToken = default)
    {
        // Uses the default language, theme and badge. These matter only if no earlier call has
        // loaded the script, in which case the stored site key, possibly still null, goes into the
        // address.
        await InitializeJsModuleAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
        await jsModule.InvokeAsync<string>("setLanguageV3", cancellationToken, captchaContainer, newCulture).ConfigureAwait(false);
    }

    private async Task InitializeJsModuleAsync(string culture = "en", string theme = "light", ReCaptchaV3Position position = ReCaptchaV3Position.BottomRight, CancellationToken cancellationToken = default)
    {
        if (jsModuleTask is null)
        {
            var assemblyName = GetType().GetTypeInfo().Assembly.GetName().Name;
            var scriptPath = $"./_content/{assemblyName}";

            // The import is shared by every later call, so no caller's token cancels it.
            jsModuleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>(
             "import", scriptPath + "/dist/js/GReCaptchaJSInteropAdapter.bundle.js").AsTask());
        }

        // Once the script is loaded, the address is not rebuilt, so later language, theme or
        // position arguments have no effect until DisposeAsync resets the flag.
        if (!loaderInitialized)
        {
            await domFileInjector.UnloadJavaScriptFileByTagAsync("Captcha", 250, cancellationToken).ConfigureAwait(false);

            // For example, site key "k", culture "de", theme "dark" and BottomLeft give the query
            // render=k&hl=de&theme=dark&badge=bottomleft.
            scriptSrc = $"{scriptSrcBase}{siteKey}&hl={culture}&theme={theme}&badge={position.ToString().ToLower()}";
            loaderInitialized = await domFileInjector.LoadJavaScriptFileAsync(
                scriptSrc,
                "text/javascript",
                true,
                true,
                null,
                null,
                false,
                "strict-origin-when-cross-origin",
                null,
                null,
                "Captcha",
                cancellationToken).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Runs only when the import was started; the badge is removed through the module before
        // the module itself is released.
        if (jsModuleTask is not null && jsModuleTask.IsValueCreated)
        {
            var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
            await jsModule.InvokeAsync<string>("removeReCaptchaV3Badge").ConfigureAwait(false);
            if(!string.IsNullOrEmpty(scriptSrc))
            {
                await domFileInjector.UnloadJavaScriptFileAsync(scriptSrc).ConfigureAwait(false);
            }
            await jsModule.DisposeAsync().ConfigureAwait(false);
        }
        // Resetting both fields lets a later render call rebuild the address and inject the script
        // again.
        loaderInitialized = false;
        jsModuleTask = null;
        GC.SuppressFinalize(this);
    }

    #endregion
}
