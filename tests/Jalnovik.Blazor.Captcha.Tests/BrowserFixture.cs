/*
 * Starts one headless Chromium for the fixture's lifetime and, on demand, one example app process
 * per captcha provider, each on its own loopback port. NewPageAsync starts the provider's app the
 * first time it is asked for, opens a page whose relative URLs resolve to that app, and routes
 * both providers' script URLs to local files. InitializeAsync must run before NewPageAsync, and
 * DisposeAsync closes the browser and then kills every process that was started.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Playwright;

namespace Jalnovik.Blazor.Captcha.Tests;

/// <summary>
/// Debian's Chromium for the end-to-end tests, and the example app started once per provider on
/// 127.0.0.1. Pages get the stand-ins from stubs/ in place of the providers' scripts.
/// </summary>
public sealed class BrowserFixture : IAsyncLifetime
{
	public const string SiteKey = "site-key-1";

	private static readonly string Root = FindRoot(AppContext.BaseDirectory);
	/// <summary>
	/// Keyed by provider, this holds the start task rather than the URL, so a later page for the
	/// same provider awaits the same startup and does not launch a second app.
	/// </summary>
	private readonly Dictionary<string, Task<string>> examples = [];
	private readonly List<Process> processes = [];
	private IPlaywright playwright = null!;
	private IBrowser browser = null!;

	public async Task InitializeAsync()
	{
		this.playwright = await Playwright.CreateAsync();
		this.browser = await this.playwright.Chromium.LaunchAsync(new()
		{
			ExecutablePath = "/usr/bin/chromium",
			Headless = true,
			Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync"],
		});
	}

	/// <summary>
	/// A page in a new browser context, its relative URLs on the example running with the provider.
	/// </summary>
	public async Task<IPage> NewPageAsync(string provider)
	{
		if (!this.examples.TryGetValue(provider, out var baseUrl))
		{
			this.examples[provider] = baseUrl = this.StartExampleAsync(provider);
		}

		var page = await this.browser.NewPageAsync(new() { BaseURL = await baseUrl });
		await RouteStubAsync(page, "https://www.google.com/recaptcha/api.js**", "recaptcha-api.js");
		await RouteStubAsync(page, "https://js.hcaptcha.com/1/api.js**", "hcaptcha-api.js");
		return page;
	}

	public async Task DisposeAsync()
	{
		await this.browser.DisposeAsync();
		this.playwright.Dispose();
		foreach (var process in this.processes)
		{
			// dotnet run starts the built app as a child process, so the whole tree is killed;
			// killing only dotnet would leave the app running.
			process.Kill(entireProcessTree: true);
			await process.WaitForExitAsync();
		}
	}

	private static Task RouteStubAsync(IPage page, string url, string stub) =>
		page.RouteAsync(url, route => route.FulfillAsync(new()
		{
			Path = Path.Combine(Root, "stubs", stub),
			ContentType = "text/javascript",
			// The scripts are loaded cross-origin, hCaptcha's in CORS mode.
			Headers = new Dictionary<string, string> { ["Access-Control-Allow-Origin"] = "*" },
		}));

	private async Task<string> StartExampleAsync(string provider)
	{
		// Binding to port 0 makes the OS pick a free port, which is read back from LocalEndpoint
		// and then released so the app can bind it.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
		listener.Stop();

		// bin/<configuration>/<framework>/: the example was built in the same configuration.
		var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
		var process = Process.Start(new ProcessStartInfo("dotnet",
			["run", "--no-build", "-c", configuration, "--project", Path.Combine(Root, "examples", "Jalnovik.Blazor.Captcha.Example"),
			"--", "--urls", url, $"--Captcha:Provider={provider}", $"--Captcha:SiteKey={SiteKey}"])
		{
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		})!;
		this.processes.Add(process);
		// Both redirected streams are read in the background so that their pipes are drained while
		// the app runs.
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();

		using var http = new HttpClient();
		// Polls every 500 ms. The filter lets the exception escape on the 121st failure, about a
		// minute in, or as soon as the process has exited. A non-success status also counts as a
		// failure, because EnsureSuccessStatusCode throws HttpRequestException.
		for (var attempt = 0; ; attempt++)
		{
			try
			{
				(await http.GetAsync(url)).EnsureSuccessStatusCode();
				return url;
			}
			catch (HttpRequestException) when (attempt < 120 && !process.HasExited)
			{
				await Task.Delay(500);
			}
		}
	}

	/// <summary>
	/// Walks up the parent directories from the test binaries until it reaches the one that holds
	/// the solution file.
	/// </summary>
	private static string FindRoot(string directory) =>
		File.Exists(Path.Combine(directory, "Jalnovik.Blazor.Captcha.slnx"))
			? directory
			: FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(directory))!);
}
