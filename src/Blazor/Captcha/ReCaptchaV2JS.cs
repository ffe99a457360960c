/*
 * Wraps the Google reCAPTCHA v2 browser API for .NET callers through a bundled JavaScript interop
 * module. Every public method first awaits InitializeJsModuleAsync, which sets up a lazily
 * imported module and injects the reCAPTCHA script once. Each method then calls one named module
 * function. The render call returns the widget id that the reset and response calls later take.
 * DisposeAsync releases the module and the script and clears the state, so a later call starts
 * over. The converter at the end lets the widget id arrive as a JSON number or string.
 */
using Microsoft.Extensions.Logging;
using Jalnovik.Blazor.JSInterop;
using Microsoft.JSInterop;
using System;
using System.Reflection;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnovik.Blazor.Captcha;

public class ReCaptchaV2JS : IAsyncDisposable
{
    #region Fields
    /// <summary>
    /// Becomes true only when the injector reports the script as loaded; a false result leaves it
    /// false, so the next call tries the load again.
    /// </summary>
    private bool loaderInitialized = false;
    /// <summary>
    /// Created on first initialization and set back to null by DisposeAsync; every caller awaits
    /// the same import task.
    /// </summary>
    private Lazy<Task<IJSObjectReference>> jsModuleTask;
    readonly IDomFileInjector domFileInjector;
    readonly IJSRuntime jsRuntime;
    private ILogger Logger { get; set; }
    /// <summary>
    /// Explicit rendering means the widget is drawn only when renderGoogleReCaptchaV2 asks for it.
    /// </summary>
    readonly string scriptSrc = "https://www.google.com/recaptcha/api.js?render=explicit";
    #endregion

    #region Constructor
    public ReCaptchaV2JS(IJSRuntime jsRuntime, IDomFileInjector domFileInjector, ILogger logger = null)
    {
        this.jsRuntime = jsRuntime;
        this.domFileInjector = domFileInjector;
        Logger = logger;
    }
    #endregion

    #region Methods

    /// <summary>
    /// Calls <JSInteropObject.RenderCaptchaAsync>
    /// </summary>
    public async ValueTask<string> RenderCaptchaAsync(DotNetObjectReference<ReCaptchaV2> objectReference, string elementId, string siteKey, string culture = "en", CancellationToken cancellationToken = default)
    {
        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);
        var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
        // The object reference lets the script call back into the ReCaptchaV2 component.
        string responseText = await jsModule.InvokeAsync<string>("renderGoogleReCaptchaV2", cancellationToken, objectReference, elementId, siteKey, culture).ConfigureAwait(false);
        Logger?.LogTrace(responseText);
        // The module answers with JSON text; for example {"result":true,"widgetId":0} yields the
        // id "0", because the converter turns a numeric id into invariant digits.
        var renderData = JsonSerializer.Deserialize<CaptchaRenderData>(responseText);
        Logger?.LogTrace(renderData.WidgetId);
        Logger?.LogTrace($"{renderData.Result}");
        return renderData.WidgetId;
    }


    /// <summary>
    /// returns the captcha response
    /// </summary>
    public async ValueTask<string> GetResponse(int captchaId, CancellationToken cancellationToken = default)
    {
        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);
        var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
        return await jsModule.InvokeAsync<string>("getResponseGoogleReCaptchaV2", cancellationToken, captchaId).ConfigureAwait(false);
    }

    public async ValueTask SetCaptchaCulture(string captchaContainer, string newCulture, CancellationToken cancellationToken = default)
    {
        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);
        var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
        Logger?.LogTrace(captchaContainer);
        Logger?.LogTrace(newCulture);
        // The string returned by setLanguage is not used.
        await jsModule.InvokeAsync<string>("setLanguage", cancellationToken, captchaContainer, newCulture).ConfigureAwait(false);
    }

    /// <summary>
    /// resets the CaptchaInteropObject.
    /// After this, you have to call the RenderCaptcha method to render the captcha again
    /// </summary>
    /// <param name="captchaId"></param>
    /// <param name="cancellationToken"></param>
    public async ValueTask ResetCaptchaAsync(string captchaId, CancellationToken cancellationToken = default)
    {
        await InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);
        var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
        await jsModule.InvokeVoidAsync("resetGoogleReCaptchaV2", cancellationToken, captchaId).ConfigureAwait(false);
    }

    private async Task InitializeJsModuleAsync(CancellationToken cancellationToken = default)
    {
        // Builds the module path from this assembly's name under the _content static asset path of
        // a Razor class library.
        if (jsModuleTask is null)
        {
            var assemblyName = GetType().GetTypeInfo().Assembly.GetName().Name;
            var scriptPath = $"./_content/{assemblyName}";

            // Lazy defers the import until Value is first read. The import is shared by every later
            // call, so no caller's token cancels it.
            jsModuleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>(
             "import", scriptPath + "/dist/js/GReCaptchaJSInteropAdapter.bundle.js").AsTask());
        }

        // Any earlier script tagged "Captcha" is removed first, including one injected by
        // ReCaptchaV3JS under the same tag, so the scripts are not stacked.
        if (!loaderInitialized)
        {
            await domFileInjector.UnloadJavaScriptFileByTagAsync("Captcha", 250, cancellationToken).ConfigureAwait(false);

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
        // Cleanup runs only when the module import was started: the script is unloaded by its
        // exact source, then the module reference is released.
        if (jsModuleTask is not null && jsModuleTask.IsValueCreated)
        {
            var jsModule = await jsModuleTask.Value.ConfigureAwait(false);
            await domFileInjector.UnloadJavaScriptFileAsync(scriptSrc).ConfigureAwait(false);
            await jsModule.DisposeAsync().ConfigureAwait(false);
        }
        // Resetting both fields lets a later method call re-import the module and inject the
        // script again.
        loaderInitialized = false;
        jsModuleTask = null;
        GC.SuppressFinalize(this);
    }

    #endregion
}

/// <summary>
/// Reads a JSON value of any kind into a string, and writes a string back as a JSON string.
/// </summary>
internal sealed class NumberOrStringToStringConverter : JsonConverter<string>
{
    public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Strings pass through unchanged; numbers become invariant integer text, so 12 gives "12";
        // a JSON null gives an empty string, not null.
        if (reader.TokenType == JsonTokenType.String) return reader.GetString() ?? string.Empty;
        if (reader.TokenType == JsonTokenType.Number) return reader.GetInt32().ToString(CultureInfo.InvariantCulture);
        if (reader.TokenType == JsonTokenType.Null) return string.Empty;
        // Any other token, such as an object or array, is parsed whole, which also moves the
        // reader past it, and is returned as its JSON text.
        using var doc = JsonDocument.ParseValue(ref reader);
        return doc.RootElement.ToString();
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
}
