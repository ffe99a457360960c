namespace Jalnovik.Blazor.Captcha
{
	using System.Reflection;
	using System.Text.Json;
	using Microsoft.AspNetCore.Components;
	using Microsoft.JSInterop;
	using Jalnovik.Blazor.JSInterop;

	/// <summary>
	/// Provides methods to render and reset hCaptcha widgets in Blazor.
	/// </summary>
	public class HCaptchaJS : IAsyncDisposable
	{
		/// <summary>
		/// Set only when the script load reports success, so a failed load is retried on the next
		/// call.
		/// </summary>
		private bool loaderInitialized;
		private Lazy<Task<IJSObjectReference>>? jsModuleTask;
		private readonly IDomFileInjector domFileInjector;
		private readonly IJSRuntime jsRuntime;
		/// <summary>
		/// Explicit render mode leaves widget creation to the interop module instead of automatic
		/// page scanning.
		/// </summary>
		private readonly string scriptSrc = "https://js.hcaptcha.com/1/api.js?render=explicit";

		/// <summary>
		/// Initializes a new instance of the <see cref="HCaptchaJS"/> class.
		/// </summary>
		/// <param name="jsRuntime">The JavaScript runtime.</param>
		/// <param name="domFileInjector">An instance of the <see cref="IDomFileInjector"/>.</param>
		public HCaptchaJS(IJSRuntime jsRuntime, IDomFileInjector domFileInjector)
		{
			this.jsRuntime = jsRuntime;
			this.domFileInjector = domFileInjector;
		}

		/// <summary>
		/// Renders an hCaptcha widget in the element with the specified ID.
		/// </summary>
		/// <param name="objectReference">The .NET object reference for callbacks.</param>
		/// <param name="elementId">The DOM element ID to render the captcha in.</param>
		/// <param name="siteKey">The hCaptcha site key.</param>
		/// <param name="culture">The culture (language code) to use. Defaults to "en".</param>
		/// <param name="cancellationToken">A cancellation token.</param>
		public async ValueTask<string> RenderCaptchaAsync(DotNetObjectReference<HCaptcha> objectReference, string elementId, string siteKey, string culture = "en", CancellationToken cancellationToken = default)
		{
			await this.InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);
			// The Lazy runs the import only once; later calls await the same task.
			var jsModule = await this.jsModuleTask!.Value.ConfigureAwait(false);
			var result = await jsModule.InvokeAsync<string>("renderHCaptcha", cancellationToken, objectReference, elementId, siteKey, culture).ConfigureAwait(false);
			// The module returns a JSON string; a null result would make the dereference below
			// throw.
			var renderData = JsonSerializer.Deserialize<CaptchaRenderData>(result);
			return renderData!.WidgetId;
		}

		/// <summary>
		/// Resets an existing hCaptcha widget.
		/// </summary>
		/// <param name="captchaId">The captcha widget ID.</param>
		/// <param name="cancellationToken">A cancellation token.</param>
		public async ValueTask ResetCaptchaAsync(string captchaId, CancellationToken cancellationToken = default)
		{
			await this.InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);
			var jsModule = await this.jsModuleTask!.Value.ConfigureAwait(false);
			await jsModule.InvokeVoidAsync("resetHCaptcha", cancellationToken, captchaId).ConfigureAwait(false);
		}

		/// <summary>
		/// Deregisters event handlers associated with the captcha.
		/// </summary>
		/// <param name="captchaId">The captcha widget ID.</param>
		/// <param name="cancellationToken">A cancellation token.</param>
		public async ValueTask DeregisterEventsAsync(string captchaId, CancellationToken cancellationToken = default)
		{
			// Without a widget id there is nothing to deregister, so nothing is loaded for it.
			if (!string.IsNullOrEmpty(captchaId))
			{
				await this.InitializeJsModuleAsync(cancellationToken).ConfigureAwait(false);
				var jsModule = await this.jsModuleTask!.Value.ConfigureAwait(false);
				await jsModule.InvokeVoidAsync("unregisterHCaptchaEvents", cancellationToken, captchaId).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Initializes the JavaScript module if not already initialized.
		/// </summary>
		/// <param name="cancellationToken">A cancellation token.</param>
		private async Task InitializeJsModuleAsync(CancellationToken cancellationToken = default)
		{
			if (this.jsModuleTask is null)
			{
				// Static web assets of a library are served under _content/ plus the assembly
				// name.
				var scriptPath = $"./_content/{GetType().GetTypeInfo().Assembly.GetName().Name}";
				// The single import is shared by every later call, so no caller's token cancels it.
				this.jsModuleTask = new(() =>
					this.jsRuntime.InvokeAsync<IJSObjectReference>("import",
					$"{scriptPath}/dist/js/HCaptchaJSInteropAdapter.bundle.js").AsTask());
			}

			if (!this.loaderInitialized)
			{
				// Any earlier tag with the same Captcha tag is removed first so the script is not
				// present twice.
				await this.domFileInjector
					.UnloadJavaScriptFileByTagAsync(
						"Captcha",
						250,
						cancellationToken)
						.ConfigureAwait(false);
				this.loaderInitialized = await this.domFileInjector
					.LoadJavaScriptFileAsync(
						scriptSrc,
						"text/javascript",
						true,
						true,
						null,
						"anonymous",
						false,
						"strict-origin-when-cross-origin",
						null,
						null,
						"Captcha",
						cancellationToken)
					.ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Asynchronously disposes the captcha handler and cleans up resources.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			// IsValueCreated is checked so the module is disposed only if its import was started.
			if (this.jsModuleTask is not null && this.jsModuleTask.IsValueCreated)
			{
				var jsModule = await this.jsModuleTask.Value.ConfigureAwait(false);

				await this.domFileInjector
					.UnloadJavaScriptFileAsync(this.scriptSrc, 250)
						.ConfigureAwait(false);

				await jsModule.DisposeAsync().ConfigureAwait(false);
			}
			// Resetting both fields lets the same instance load the script and module again on
			// next use.
			this.loaderInitialized = false;
			this.jsModuleTask = null;
			GC.SuppressFinalize(this);
		}
	}
}
