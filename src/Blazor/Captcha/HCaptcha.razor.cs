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
	/// Represents an hCaptcha widget component in a Blazor application.
	/// </summary>
	[InlineStyleParameters]
	[UIThemeParameters]
	[CancellationParameters]
	[CultureParameters]
	[DomIdParameters]
	public partial class HCaptcha : ComponentBase, IAsyncDisposable, ICancellationParameters, ICultureParameters, IDomIdParameters, IInlineStyleParameters, IUIThemeParameters
	{
		/// <summary>
		/// Stays null until the first render has completed the widget render call, so reset or
		/// cleanup before that passes a null id.
		/// </summary>
		private string captchaId = null!;
		private DotNetObjectReference<HCaptcha>? dotNetRef;

		/// <summary>
		/// Gets or sets the logger.
		/// </summary>
		[Inject]
		private ILogger<HCaptcha> Logger { get; set; } = null!;

		/// <summary>
		/// Gets or sets the hCaptcha adapter.
		/// </summary>
		[Inject]
		private HCaptchaJS HCaptchaAdapter { get; set; } = null!;

		/// <summary>
		/// Gets or sets the site key for the hCaptcha widget.
		/// </summary>
		[Parameter]
		[EditorRequired]
		public string SiteKey { get; set; } = null!;

		/// <summary>
		/// Gets or sets the callback invoked on successful captcha verification.
		/// </summary>
		[Parameter]
		[EditorRequired]
		public EventCallback<string> OnSuccess { get; set; }

		/// <summary>
		/// Gets or sets the callback invoked when the captcha expires.
		/// </summary>
		[Parameter]
		[EditorRequired]
		public EventCallback OnExpired { get; set; }

		/// <summary>
		/// Called after the component has been rendered.
		/// </summary>
		/// <param name="firstRender">Indicates if this is the first render.</param>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			// The provider script needs the container div to exist in the DOM, so rendering waits
			// until after the first render.
			if (firstRender)
			{
				try
				{
					// The reference is kept so that disposal can release it; the widget calls back
					// into this instance through it.
					this.dotNetRef = DotNetObjectReference.Create(this);
					this.captchaId = await this.HCaptchaAdapter.RenderCaptchaAsync(
						this.dotNetRef,
						this.Id,
						this.SiteKey,
						DefaultCulture.TwoLetterISOLanguageName,
						OperationCancellationToken).ConfigureAwait(false);
				}
				catch (InvalidOperationException ex)
				{
					this.Logger?.LogError(ex, "Failed to render hCaptcha widget due to an invalid operation.");
					// Rethrown after logging so the render failure still reaches the host; other
					// exception types are not logged here.
					throw;
				}
			}
		}

		/// <summary>
		/// Invoked when the captcha is successfully verified.
		/// </summary>
		/// <param name="response">The captcha response.</param>
		[JSInvokable]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task CallbackOnSuccess(string response)
		{
			// A host may leave the callback unset, in which case a solve from the widget is
			// silently ignored.
			if (this.OnSuccess.HasDelegate)
			{
				await this.OnSuccess.InvokeAsync(response).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Invoked when the captcha expires.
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
		/// Asynchronously resets the captcha widget.
		/// </summary>
		public async Task ResetCaptchaAsync()
		{
			await this.HCaptchaAdapter.ResetCaptchaAsync(this.captchaId, OperationCancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Disposes the resources used by the hCaptcha component.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			// The script tag is detached before the module is disposed, while the widget id is
			// still known to it.
			if (this.HCaptchaAdapter is not null)
			{
				try
				{
					try
					{
						await this.HCaptchaAdapter.DeregisterEventsAsync(this.captchaId, OperationCancellationToken).ConfigureAwait(false);
					}
					finally
					{
						// Runs even when deregistration fails, so the module and script are released.
						await this.HCaptchaAdapter.DisposeAsync().ConfigureAwait(false);
					}
				}
				catch (Exception ex)
				{
					// Cleanup errors are logged and swallowed so that the object reference below
					// is still disposed.
					this.Logger?.LogWarning(ex, "HCaptcha cleanup error.");
				}
			}

			// Nulling the field makes a second dispose call skip this block.
			if (this.dotNetRef != null)
			{
				this.dotNetRef.Dispose();
				this.dotNetRef = null;
			}

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Gets or sets the cancellation token for the component.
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
				// An unknown name falls back to en-US instead of throwing; null is not caught here
				// and still throws.
				cultureInfo = CultureInfo.GetCultureInfo(culture);
			}
			catch (CultureNotFoundException)
			{
				cultureInfo = CultureInfo.GetCultureInfo("en-US");
			}

			// Only assigns when the culture differs, so an equal culture leaves the existing
			// instance in place.
			if (!Equals(this.DefaultCulture, cultureInfo))
			{
				this.DefaultCulture = cultureInfo;
			}
		}

		/// <summary>
		/// Gets or sets the width of the captcha widget.
		/// </summary>
		[Parameter]
		public string? Width { get; set; }

		/// <summary>
		/// Gets or sets the maximum height of the captcha widget.
		/// </summary>
		[Parameter]
		public string? MaxHeight { get; set; }

		/// <summary>
		/// Gets or sets the height of the captcha widget.
		/// </summary>
		[Parameter]
		public string? Height { get; set; }

		/// <summary>
		/// Gets or sets the padding around the captcha widget.
		/// </summary>
		[Parameter]
		public string? Padding { get; set; }

		/// <summary>
		/// Gets or sets the margin around the captcha widget.
		/// </summary>
		[Parameter]
		public string? Margin { get; set; }

		/// <summary>
		/// Gets or sets the size of the hCaptcha widget.
		/// </summary>
		[Parameter]
		public HCaptchaSize Size { get; set; } = HCaptchaSize.Normal;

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
		/// Generates the inline style for the captcha widget.
		/// </summary>
		/// <returns>The generated inline style as a string.</returns>
		public string GenerateInlineStyle()
		{
			// Each rule is written only when its value is non-empty, e.g. MaxWidth "100%" and
			// Width "300px" give "max-width:100%;width:300px;".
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
		/// Builds the render tree for the captcha component.
		/// </summary>
		/// <param name="builder">The render tree builder.</param>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "id", this.Id);
			builder.AddAttribute(2, "style", GenerateInlineStyle());
			builder.AddAttribute(3, "class", this.CssClasses);
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "h-captcha");
			// On the first render the id is not yet known, so this reads "hcaptcha-container-"
			// followed by nothing.
			builder.AddAttribute(6, "id", "hcaptcha-container-" + this.captchaId);
			builder.AddAttribute(7, "data-sitekey", this.SiteKey);
			builder.AddAttribute(8, "data-theme", this.IsDarkTheme ? "dark" : "light");
			// Lower-cased enum name, so Normal becomes "normal" for the provider attribute.
			builder.AddAttribute(9, "data-size", this.Size.ToString().ToLower());
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Gets or sets the DOM id.
		/// </summary>
		[Parameter]
		public string Id { get; set; } = Guid.CreateVersion7().ToString("D");

		/// <summary>
		/// Gets or sets the maximum width of the captcha widget.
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
