/*
 * Drives each captcha page of the example in Chromium through Playwright. Each test checks that
 * the rendered widget carries the page's parameters, that solving, expiring and resetting reach
 * the page's token and expiry elements, and that going Home removes the provider's scripts.
 * AssertTokenAsync decodes each token, checks its prefix and returns the raw text so it can be
 * compared later.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Playwright;
using static Microsoft.Playwright.Assertions;

namespace Jalnovik.Blazor.Captcha.Tests;

/// <summary>
/// Each captcha page of the example, used in Chromium as a person would.
/// </summary>
public class EndToEndTests(BrowserFixture browser) : IClassFixture<BrowserFixture>
{
	[Fact]
	public async Task HCaptchaReportsSolveAndExpiryResetsAndUnloadsOnLeave()
	{
		var page = await browser.NewPageAsync("HCaptcha");
		await page.GotoAsync("hcaptcha");
		var widget = page.Locator(".h-captcha .hcaptcha-box");
		await Expect(widget).ToHaveAttributeAsync("data-theme", "dark");
		await Expect(widget).ToHaveAttributeAsync("data-size", "compact");
		await Expect(widget).ToHaveAttributeAsync("lang", "en");
		// The wrapping div puts max-width first, then the width and padding that the page sets.
		Assert.Equal("max-width:100%;width:320px;padding:4px;", await page.Locator("div:has(> .h-captcha)").GetAttributeAsync("style"));
		var checkbox = widget.Locator("input");

		await checkbox.CheckAsync();
		// A solved hCaptcha token decodes to the site key followed by |.
		await AssertTokenAsync(page.Locator("#token"), "|");
		await checkbox.UncheckAsync();
		await Expect(page.Locator("#expired")).ToBeVisibleAsync();

		await checkbox.CheckAsync();
		// Reset must clear the checkbox and empty the reported token.
		await page.ClickAsync("#reset");
		await Expect(checkbox).Not.ToBeCheckedAsync();
		await Expect(page.Locator("#token")).ToBeEmptyAsync();

		// Exactly one hCaptcha script is on the page before leaving, and none after.
		await Expect(page.Locator("script[src^='https://js.hcaptcha.com/']")).ToHaveCountAsync(1);
		await page.ClickAsync("text=Home");
		await Expect(page.Locator("script[src^='https://js.hcaptcha.com/']")).ToHaveCountAsync(0);
	}

	[Fact]
	public async Task ReCaptchaV2ReportsSolveResponseExpiryResetLanguageAndUnloadsOnLeave()
	{
		var page = await browser.NewPageAsync("ReCaptcha");
		await page.GotoAsync("recaptcha-v2");
		var frame = page.Locator(".g-recaptcha iframe");
		await Expect(frame).ToHaveAttributeAsync("src", new Regex("hl=en"));
		await page.SelectOptionAsync("#language", "de");
		// Choosing another language re-renders the widget frame with the new hl value.
		await Expect(frame).ToHaveAttributeAsync("src", new Regex("hl=de"));
		var checkbox = page.Locator(".g-recaptcha input");

		await checkbox.CheckAsync();
		// Get response must show the same token that the solve reported, and after a reset it must
		// show nothing.
		var token = await AssertTokenAsync(page.Locator("#token"), "|0|");
		await page.ClickAsync("#get-response");
		await Expect(page.Locator("#response")).ToHaveTextAsync(token);
		await checkbox.UncheckAsync();
		await Expect(page.Locator("#expired")).ToBeVisibleAsync();

		await checkbox.CheckAsync();
		await page.ClickAsync("#reset");
		await Expect(checkbox).Not.ToBeCheckedAsync();
		await page.ClickAsync("#get-response");
		await Expect(page.Locator("#response")).ToBeEmptyAsync();

		await page.ClickAsync("text=Home");
		await Expect(page.Locator("script[src^='https://www.google.com/recaptcha/']")).ToHaveCountAsync(0);
	}

	[Fact]
	public async Task ReCaptchaV3LoadsWithItsSettingsSubmitsChangesLanguageAndCleansUpOnLeave()
	{
		var page = await browser.NewPageAsync("ReCaptcha");
		var requested = new List<string>();
		// Every request URL is recorded so that the script load can be checked exactly.
		page.Request += (_, request) => requested.Add(request.Url);
		await page.GotoAsync("recaptcha-v3");
		var frame = page.Locator(".grecaptcha-badge iframe");
		await Expect(frame).ToHaveAttributeAsync("src", new Regex("hl=de"));
		// Only one Google request is expected: the script URL with the site key as render, then
		// language, theme and badge position.
		Assert.Equal([$"https://www.google.com/recaptcha/api.js?render={BrowserFixture.SiteKey}&hl=de&theme=dark&badge=bottomleft"],
			requested.Where(url => url.StartsWith("https://www.google.com/")));

		await page.ClickAsync("button.g-recaptcha");
		// Clicking the submit button gives a token for the submit action.
		await AssertTokenAsync(page.Locator("#token"), "|submit|");

		await page.SelectOptionAsync("#language", "fr");
		await Expect(frame).ToHaveAttributeAsync("src", new Regex("hl=fr"));

		await page.ClickAsync("text=Home");
		// Leaving removes the badge as well as the script.
		await Expect(page.Locator(".grecaptcha-badge")).ToHaveCountAsync(0);
		await Expect(page.Locator("script[src^='https://www.google.com/recaptcha/']")).ToHaveCountAsync(0);
	}

	/// <summary>
	/// The stand-ins' tokens are made from the site key and the widget or action they answer for.
	/// </summary>
	private static async Task<string> AssertTokenAsync(ILocator token, string source)
	{
		// Expect retries until the token appears, so the read below doesn't see an empty element.
		await Expect(token).Not.ToBeEmptyAsync();
		var text = await token.InnerTextAsync();
		// Text that isn't Base64 makes FromBase64String throw, which also fails the test.
		Assert.StartsWith(BrowserFixture.SiteKey + source, Encoding.UTF8.GetString(Convert.FromBase64String(text)));
		return text;
	}
}
