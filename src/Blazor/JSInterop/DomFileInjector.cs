using System.Reflection;
using Microsoft.JSInterop;

namespace Jalnovik.Blazor.JSInterop;

/// <summary>
/// Adds and removes script elements through the bundled DomFileInjector module.
/// </summary>
public class DomFileInjector : IDomFileInjector
{
	private readonly IJSRuntime jsRuntime;
	private Task<IJSObjectReference>? jsModuleTask;

	public DomFileInjector(IJSRuntime jsRuntime)
	{
		this.jsRuntime = jsRuntime;
	}

	public async ValueTask<bool> LoadJavaScriptFileAsync(string src, string? type, bool async, bool defer, string? integrity, string? crossOrigin, bool noModule, string? referrerPolicy, string? nonce, string? fetchPriority, string tag, CancellationToken cancellationToken = default)
	{
		var jsModule = await this.GetJsModuleAsync().ConfigureAwait(false);
		return await jsModule.InvokeAsync<bool>("loadScript", cancellationToken, src, type, async, defer, integrity, crossOrigin, noModule, referrerPolicy, nonce, fetchPriority, tag).ConfigureAwait(false);
	}

	public ValueTask UnloadJavaScriptFileByTagAsync(string tag, int timeoutMilliseconds = 250, CancellationToken cancellationToken = default) =>
		this.InvokeWithTimeoutAsync("unloadScriptsByTag", tag, timeoutMilliseconds, cancellationToken);

	public ValueTask UnloadJavaScriptFileAsync(string src, int timeoutMilliseconds = 250, CancellationToken cancellationToken = default) =>
		this.InvokeWithTimeoutAsync("unloadScript", src, timeoutMilliseconds, cancellationToken);

	private async ValueTask InvokeWithTimeoutAsync(string identifier, string argument, int timeoutMilliseconds, CancellationToken cancellationToken)
	{
		var jsModule = await this.GetJsModuleAsync().ConfigureAwait(false);
		// The timeout counts from the call itself, not from the module's first import.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeout.CancelAfter(timeoutMilliseconds);
		await jsModule.InvokeVoidAsync(identifier, timeout.Token, argument).ConfigureAwait(false);
	}

	/// <summary>
	/// The import is shared by every later call, so no caller's token or timeout cancels it.
	/// </summary>
	private Task<IJSObjectReference> GetJsModuleAsync() =>
		// Served with the library's other static web assets under _content/ plus the assembly name.
		this.jsModuleTask ??= this.jsRuntime.InvokeAsync<IJSObjectReference>("import",
			$"./_content/{GetType().GetTypeInfo().Assembly.GetName().Name}/dist/js/DomFileInjector.js").AsTask();
}
