namespace Jalnovik.Blazor.JSInterop;

/// <summary>
/// Adds script files to the page's DOM and removes them again.
/// </summary>
public interface IDomFileInjector
{
	/// <summary>
	/// Adds a script element with these attributes and the tag; null attributes are left out.
	/// Answers true once the script has loaded and false when it fails to load.
	/// </summary>
	ValueTask<bool> LoadJavaScriptFileAsync(string src, string? type, bool async, bool defer, string? integrity, string? crossOrigin, bool noModule, string? referrerPolicy, string? nonce, string? fetchPriority, string tag, CancellationToken cancellationToken = default);

	/// <summary>
	/// Removes every script element added with the tag, giving up after the timeout.
	/// </summary>
	ValueTask UnloadJavaScriptFileByTagAsync(string tag, int timeoutMilliseconds = 250, CancellationToken cancellationToken = default);

	/// <summary>
	/// Removes the script element with the src, giving up after the timeout.
	/// </summary>
	ValueTask UnloadJavaScriptFileAsync(string src, int timeoutMilliseconds = 250, CancellationToken cancellationToken = default);
}
