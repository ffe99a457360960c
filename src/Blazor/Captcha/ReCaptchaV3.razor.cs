/*
 * Blazor component that shows a Google reCAPTCHA v3 badge through the injected ReCaptchaV3JS
 * adapter and reports each token the script sends back. After the first render it creates a .NET
 * reference to itself and has the adapter load the script with the site key, language, theme and
 * badge position. It keeps the value the adapter returns as its token. Language changes come
 * through the Culture parameter and OnParametersSetAsync. Until a token exists they are queued in
 * pendingCulture and applied right after the render call. The script calls CallbackOnSuccess,
 * which stores the token and raises OnSuccess.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Jalnovik.ComponentModel.Blazor;
using Microsoft.JSInterop;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalnovik.Blazor.Captcha;

[UIThemeParameters, CancellationParameters, CultureParameters, InlineStyleParameters]
public class ReCaptchaV3 : ComponentBase, IAsyncDisposable, ICancellationParameters, ICultureParameters, IInlineStyleParameters, IUIThemeParameters
{
    #region Injectors
    [Inject]
    private ILogger<ReCaptchaV3> Logger { get; set; }

    [Inject]
    private ReCaptchaV3JS ReCaptchaV3Adapter { get; set; }
    #endregion

    /// <summary>
    /// Stays empty until the render call or a callback supplies a value; SetCultureAsync treats an
    /// empty value as a widget that is not ready.
    /// </summary>
    private string reCaptchaV3Token = string.Empty;
    private DotNetObjectReference<ReCaptchaV3> dotNetRef;

    #region Parameters

    [Parameter, EditorRequired]
    public string SiteKey
    {
        get;
        set;
    }

    [Parameter]
    public ReCaptchaV3Position Position { get; set; } = ReCaptchaV3Position.BottomRight;

    [Parameter]
    public string Culture
    {
        // Reading gives only the two-letter language of DefaultCulture, so a culture set from
        // "de-AT" reads back as "de".
        get => DefaultCulture.TwoLetterISOLanguageName;
        set
        {
            // A blank value, or one matching the current two-letter name in any case, is ignored;
            // an unknown name makes the CultureInfo constructor throw CultureNotFoundException.
            if (!string.IsNullOrWhiteSpace(value) &&
               !string.Equals(DefaultCulture.TwoLetterISOLanguageName, value, StringComparison.OrdinalIgnoreCase))
            {
                DefaultCulture = new CultureInfo(value);
            }
        }
    }

    [Parameter]
    public EventCallback<string> OnSuccess { get; set; }
    #endregion

    #region Methods

    protected async override Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render loads the script; later renders leave the widget as it is.
        if (firstRender)
        {
            // Kept so that disposal can release it.
            dotNetRef = DotNetObjectReference.Create(this);
            // The value returned here is kept as the token, which lets SetCultureAsync send
            // changes instead of queueing them.
            reCaptchaV3Token = await ReCaptchaV3Adapter.RenderCaptchaAsync(dotNetRef,
                                                                         SiteKey,
                                                                         DefaultCulture.TwoLetterISOLanguageName,
                                                                         IsDarkTheme ? "dark" : "light",
                                                                         Position,
                                                                         OperationCancellationToken).ConfigureAwait(false);
            // A language queued before the widget existed is applied once it does.
            if (!string.IsNullOrWhiteSpace(pendingCulture))
            {
                // The queue is cleared before the language is applied, so if the token is still
                // empty SetCultureAsync queues it again rather than looping.
                var deferredCulture = pendingCulture;
                pendingCulture = null;
                await SetCultureAsync(deferredCulture).ConfigureAwait(false);
            }
        }
    }

    private string pendingCulture;
    private string lastAppliedCulture;

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync().ConfigureAwait(false);
        // On the first parameter set lastAppliedCulture is null, so the default "en" is sent. The
        // token is still empty then, so it lands in pendingCulture and is applied after the first
        // render. Later sets act only when the two-letter language changes, for example from "en"
        // to "fr".
        if (!string.Equals(lastAppliedCulture, DefaultCulture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(DefaultCulture.TwoLetterISOLanguageName))
        {
            lastAppliedCulture = DefaultCulture.TwoLetterISOLanguageName;
            await SetCultureAsync(DefaultCulture.TwoLetterISOLanguageName).ConfigureAwait(false);
        }
    }

    public async Task SetCultureAsync(string newCulture)
    {
        // Deferred until the render has loaded the script with the site key, theme and position.
        if (ReCaptchaV3Adapter is null || string.IsNullOrEmpty(reCaptchaV3Token))
        {
            pendingCulture = newCulture;
            return;
        }
        // The first argument names the badge container that the module's setLanguageV3 function
        // receives.
        await ReCaptchaV3Adapter.SetCaptchaCultureAsync("grecaptcha-badge", newCulture, OperationCancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Invoked by the script through dotNetRef: the newest token replaces the stored one, and
    /// OnSuccess runs only if a handler is bound.
    /// </summary>
    [JSInvokable, EditorBrowsable(EditorBrowsableState.Never)]
    public async Task CallbackOnSuccess(string token)
    {
        reCaptchaV3Token = token;
        if (OnSuccess.HasDelegate)
        {
            await OnSuccess.InvokeAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adapter errors are logged as warnings and not rethrown, so the .NET reference is still
    /// disposed afterwards.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (ReCaptchaV3Adapter is not null)
        {
            try
            {
                await ReCaptchaV3Adapter.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(ex, "ReCaptchaV3 cleanup error.");
            }
        }
        dotNetRef?.Dispose();
        dotNetRef = null;

        GC.SuppressFinalize(this);

    }
    #endregion

    #region Implementation of ICancellationParameters
    [Parameter]
    public CancellationToken OperationCancellationToken { get; set; }
    #endregion

    #region Implementation of ICultureParameters

    private bool IsRTL => DefaultCulture.TextInfo.IsRightToLeft;
    public CultureInfo DefaultCulture { get; set; } = new("en-US");

    /// <summary>
    /// An unknown name falls back to en-US, and DefaultCulture is replaced only when the resolved
    /// culture differs from the current one.
    /// </summary>
    public void SetDefaultCulture(string culture)
    {
        CultureInfo normalized;
        try
        {
            normalized = CultureInfo.GetCultureInfo(culture);
        }
        catch (CultureNotFoundException)
        {
            normalized = CultureInfo.GetCultureInfo("en-US");
        }

        if (!Equals(DefaultCulture, normalized))
        {
            DefaultCulture = normalized;
        }
    }
    #endregion

    #region Implementation of IInlineStyleParameters
    [Parameter]
    public string Width { get; set; }
    [Parameter]
    public string MaxWidth { get; set; } = "100%";
    [Parameter]
    public string MaxHeight { get; set; }
    [Parameter]
    public string Height { get; set; }
    [Parameter]
    public string Padding { get; set; }
    [Parameter]
    public string Margin { get; set; }
    [Parameter]
    public string CssClasses { get; set; }

    /// <summary>
    /// Appends declarations in a fixed order and skips empty values; with the default MaxWidth
    /// "100%" and a Width of "300px" the result is "max-width:100%;width:300px;".
    /// </summary>
    public string GenerateInlineStyle()
    {
        var style = new StringBuilder();

        if (!string.IsNullOrEmpty(MaxWidth)) style.Append($"max-width:{MaxWidth};");
        if (!string.IsNullOrEmpty(Width)) style.Append($"width:{Width};");
        if (!string.IsNullOrEmpty(MaxHeight)) style.Append($"max-height:{MaxHeight};");
        if (!string.IsNullOrEmpty(Height)) style.Append($"height:{Height};");
        if (!string.IsNullOrEmpty(Padding)) style.Append($"padding:{Padding};");
        if (!string.IsNullOrEmpty(Margin)) style.Append($"margin:{Margin};");
        return style.ToString();
    }
    #endregion

    #region Implementation of IUIThemeParameters

    [Parameter]
    public bool IsDarkTheme { get; set; } = false;
    #endregion

    /// <summary>
    /// Renders a wrapper div with the generated style and the CssClasses around a button that
    /// carries the g-recaptcha class. The button also gets data attributes for the site key, the
    /// theme, a callback named onSubmit and the action "submit".
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", GenerateInlineStyle());
        builder.AddAttribute(2, "class", CssClasses);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "g-recaptcha");
        builder.AddAttribute(5, "data-sitekey", SiteKey);
        builder.AddAttribute(6, "data-theme", IsDarkTheme ? "dark" : "light");
        builder.AddAttribute(7, "data-callback", "onSubmit");
        builder.AddAttribute(8, "data-action", "submit");
        builder.AddMarkupContent(9, "\n        Submit\n    ");
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// Badge placement; the adapter lowercases the member name into the script's badge parameter, so
/// BottomLeft becomes "bottomleft".
/// </summary>
public enum ReCaptchaV3Position
{
    BottomRight = 0,
    BottomLeft = 1,
    Inline = 2
}
