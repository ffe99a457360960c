namespace Jalnovik.Blazor.Captcha
{
	using System.ComponentModel;
	using System.Globalization;
	using Microsoft.AspNetCore.Components;
	using Microsoft.AspNetCore.Components.Rendering;
	using Microsoft.Extensions.Logging;
	using Microsoft.JSInterop;
	using Jalnovik.ComponentModel.Blazor;
	using Jalnovik.ComponentModel.Blazor.Logging;

	/// <summary>
	/// A Blazor component for ReCaptcha V2 integration.
	/// </summary>
	[UIThemeParameters]
	[CancellationParameters]
	[CultureParameters]
	[InlineStyleParameters]
	[DomIdParameters]
	public partial class ReCaptchaV2 : ComponentBase, IAsyncDisposable, ICancellationParameters, ICultureParameters, IDomIdParameters, IInlineStyleParameters, IUIThemeParameters
	{
		private string captchaId = null!;
		private DotNetObjectReference<ReCaptchaV2>? dotNetRef;
		/// <summary>
		/// Holds a culture requested before the widget existed; applied once the first render
		/// yields a widget id.
		/// </summary>
		private string? pendingCulture;
		/// <summary>
		/// Remembers the language last sent so that a parameter update with the same language does
		/// not call the widget again.
		/// </summary>
		private string? lastAppliedCulture;

		/// <summary>
		/// Gets or sets the logger.
		/// </summary>
		[Inject]
		private ILogger<ReCaptchaV2> Logger { get; set; } = null!;

		/// <summary>
		/// Gets or sets the JS runtime.
		/// </summary>
		[Inject]
		private IJSRuntime JsRuntime { get; set; } = null!;

		/// <summary>
		/// Gets or sets the ReCaptchaV2 adapter.
		/// </summary>
		[Inject]
		private ReCaptchaV2JS ReCaptchaV2Adapter { get; set; } = null!;

		/// <summary>
		/// Gets or sets the site key for the ReCaptcha.
		/// </summary>
		[Parameter]
		[EditorRequired]
		public string SiteKey { get; set; } = null!;

		/// <summary>
		/// Gets or sets the callback that is invoked upon successful captcha completion.
		/// </summary>
		[Parameter]
		[EditorRequired]
		public EventCallback<string> OnSuccess { get; set; }

		/// <summary>
		/// Gets or sets the callback that is invoked when the captcha expires.
		/// </summary>
		[Parameter]
		[EditorRequired]
		public EventCallback OnExpired { get; set; }

		/// <summary>
		/// Called after the component has been rendered.
		/// </summary>
		/// <param name="firstRender">Boolean value indicating if this is the first render.</param>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (firstRender)
			{
				// The object reference is kept so that disposal can release it.
				this.dotNetRef = DotNetObjectReference.Create(this);
				this.captchaId = await this.ReCaptchaV2Adapter.RenderCaptchaAsync(
					this.dotNetRef,
					this.Id,
					this.SiteKey,
					DefaultCulture.TwoLetterISOLanguageName,
					OperationCancellationToken).ConfigureAwait(false);
				// Re-rendered so that the outer div carries the widget id that SetCulture looks up.
				await this.InvokeAsync(this.StateHasChanged).ConfigureAwait(false);

				// The pending value is cleared before applying it so that SetCulture does not
				// store it again.
				if (!string.IsNullOrWhiteSpace(this.pendingCulture))
				{
					var deferredCulture = this.pendingCulture;
					this.pendingCulture = null;
					await this.SetCulture(deferredCulture).ConfigureAwait(false);
				}
			}
		}

		/// <inheritdoc />
		protected override async Task OnParametersSetAsync()
		{
			await base.OnParametersSetAsync().ConfigureAwait(false);

			// Comparison ignores case, so "EN" and "en" count as the same language.
			if (!string.Equals(this.lastAppliedCulture, DefaultCulture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase)
				&& !string.IsNullOrWhiteSpace(DefaultCulture.TwoLetterISOLanguageName))
			{
				this.lastAppliedCulture = DefaultCulture.TwoLetterISOLanguageName;
				// Before the first render this only stores the language as pending because no
				// widget id exists yet.
				await this.SetCulture(DefaultCulture.TwoLetterISOLanguageName).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Updates the captcha widget language when culture changes.
		/// </summary>
		/// <param name="newCulture">The target culture, e.g. "es".</param>
		public async Task SetCulture(string newCulture)
		{
			// Without a widget id the call is deferred rather than sent, and the first render
			// applies it.
			if (this.ReCaptchaV2Adapter is null || string.IsNullOrWhiteSpace(this.captchaId))
			{
				this.pendingCulture = newCulture;
				return;
			}

			// The outer div id is built from the widget id, so the lookup is too.
			await this.ReCaptchaV2Adapter
				.SetCaptchaCulture($"#recaptcha-container-{this.captchaId}", newCulture, OperationCancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Called when the culture changes.
		/// </summary>
		/// <param name="newCulture">The new culture.</param>
		public Task OnCultureChangedAsync(string newCulture)
		{
			return this.SetCulture(newCulture);
		}

		/// <summary>
		/// Callback invoked on successful captcha resolution.
		/// </summary>
		/// <param name="response">The response payload from the ReCaptcha API.</param>
		[JSInvokable]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task CallbackOnSuccess(string response)
		{
			if (this.OnSuccess.HasDelegate)
			{
				await this.OnSuccess.InvokeAsync(response).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Callback invoked when the captcha expires.
		/// </summary>
		[JSInvokable]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task CallbackOnExpired()
		{
			if (this.OnExpired.HasDelegate)
			{
				await this.OnExpired.InvokeAsync().ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Resets the captcha widget.
		/// </summary>
		public async Task ResetCaptchaAsync()
		{
			// Before the first render the widget id is still null.
			await this.ReCaptchaV2Adapter.ResetCaptchaAsync(this.captchaId, OperationCancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Disposes resources used by the component.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			if (this.ReCaptchaV2Adapter is not null)
			{
				try
				{
					// No event deregistration call is made for this widget; the adapter is
					// disposed directly.
					await this.ReCaptchaV2Adapter.DisposeAsync().ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					// Errors are logged and swallowed so disposal of the component itself always
					// completes.
					this.Logger?.LogWarning(ex, "ReCaptchaV2 cleanup error.");
				}
			}
			this.dotNetRef?.Dispose();
			this.dotNetRef = null;
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Gets or sets the cancellation token for the component's operations.
		/// </summary>
		[Parameter]
		public CancellationToken OperationCancellationToken { get; set; }

		private bool IsRTL => DefaultCulture.TextInfo.IsRightToLeft;

		/// <summary>
		/// Sets the default culture for the component.
		/// Falls back to "en-US" when the culture cannot be found.
		/// </summary>
		/// <param name="culture">The culture code.</param>
		public void SetDefaultCulture(string culture)
		{
			CultureInfo cultureInfo;
			try
			{
				cultureInfo = CultureInfo.GetCultureInfo(culture);
			}
			catch (CultureNotFoundException)
			{
				cultureInfo = CultureInfo.GetCultureInfo("en-US");
			}

			if (!Equals(this.DefaultCulture, cultureInfo))
			{
				this.DefaultCulture = cultureInfo;
			}
		}

		/// <summary>
		/// Gets or sets the width of the ReCaptcha widget.
		/// </summary>
		[Parameter]
		public string? Width { get; set; }

		/// <summary>
		/// Gets or sets the maximum height of the ReCaptcha widget.
		/// </summary>
		[Parameter]
		public string? MaxHeight { get; set; }

		/// <summary>
		/// Gets or sets the height of the ReCaptcha widget.
		/// </summary>
		[Parameter]
		public string? Height { get; set; }

		/// <summary>
		/// Gets or sets the padding around the ReCaptcha widget.
		/// </summary>
		[Parameter]
		public string? Padding { get; set; }

		/// <summary>
		/// Gets or sets the margin around the ReCaptcha widget.
		/// </summary>
		[Parameter]
		public string? Margin { get; set; }

		/// <summary>
		/// Gets or sets the CSS classes applied to the captcha component.
		/// </summary>
		[Parameter]
		public string? CssClasses { get; set; }

		/// <summary>
		/// Gets or sets the default culture for the component.
		/// </summary>
		public CultureInfo DefaultCulture { get; set; } = new CultureInfo("en-US");

		/// <summary>
		/// Generates inline CSS style based on width, maximum height, height, padding, and margin parameters.
		/// </summary>
		/// <returns>A string containing the generated inline style.</returns>
		public string GenerateInlineStyle()
		{
			var style = new System.Text.StringBuilder();
			if (!string.IsNullOrEmpty(this.MaxWidth)) style.Append($"max-width:{this.MaxWidth};");
			if (!string.IsNullOrEmpty(this.Width)) style.Append($"width:{this.Width};");
			if (!string.IsNullOrEmpty(this.MaxHeight)) style.Append($"max-height:{this.MaxHeight};");
			if (!string.IsNullOrEmpty(this.Height)) style.Append($"height:{this.Height};");
			if (!string.IsNullOrEmpty(this.Padding)) style.Append($"padding:{this.Padding};");
			if (!string.IsNullOrEmpty(this.Margin)) style.Append($"margin:{this.Margin};");
			return style.ToString();
		}

		/// <summary>
		/// Builds the render tree for the ReCaptcha component.
		/// </summary>
		/// <param name="builder">An instance of <see cref="RenderTreeBuilder"/>.</param>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			// On the first render the widget id is still empty, so this id is
			// "recaptcha-container-" with no suffix.
			builder.AddAttribute(1, "id", "recaptcha-container-" + this.captchaId);
			builder.AddAttribute(2, "style", GenerateInlineStyle());
			builder.AddAttribute(3, "class", this.CssClasses);

			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "g-recaptcha");
			// The inner div carries Id, and this is the element the widget is rendered into.
			builder.AddAttribute(6, "id", Id);
			builder.AddAttribute(7, "data-sitekey", this.SiteKey);
			builder.AddAttribute(8, "data-theme", this.IsDarkTheme ? "dark" : "light");
			builder.CloseElement();

			builder.CloseElement();
		}

		/// <summary>
		/// Gets or sets the DOM ID of the captcha element.
		/// </summary>
		[Parameter]
		public string Id { get; set; } = Guid.CreateVersion7().ToString("D");

		/// <summary>
		/// Gets or sets the maximum width of the ReCaptcha widget.
		/// </summary>
		[Parameter]
		public string? MaxWidth { get; set; } = "100%";

		/// <summary>
		/// Gets or sets a value indicating whether the dark theme is active.
		/// </summary>
		[Parameter]
		public bool IsDarkTheme { get; set; } = false;
	}
}
