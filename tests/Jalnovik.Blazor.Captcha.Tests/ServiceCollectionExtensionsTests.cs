/*
 * Checks AddCaptcha in three ways. The None provider must fail options validation when the host
 * starts. Each provider must register the adapter services its components inject, together with
 * DomFileInjector, and must leave the other provider's adapter out. ToAction must turn options
 * into a delegate that copies them.
 */
using Jalnovik.Blazor.JSInterop;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Jalnovik.Blazor.Captcha.Tests;

public class ServiceCollectionExtensionsTests
{
	[Fact]
	public async Task NoneProviderStopsTheHostAtStart()
	{
		var builder = Host.CreateApplicationBuilder();
		builder.Services.AddCaptcha(options => options.CaptchaProvider = CaptchaProvider.None);
		using var host = builder.Build();

		// Build succeeds; the failure appears only when StartAsync runs options validation.
		var error = await Assert.ThrowsAsync<OptionsValidationException>(() => host.StartAsync());
		Assert.Equal("Misconfigured: CaptchaProvider has invalid value.", error.Message);
	}

	/// <summary>
	/// ReCaptcha registers both the v2 and the v3 adapters, HCaptcha only its own.
	/// </summary>
	[Theory]
	[InlineData(CaptchaProvider.ReCaptcha, new[] { typeof(ReCaptchaV2JS), typeof(ReCaptchaV3JS) }, typeof(HCaptchaJS))]
	[InlineData(CaptchaProvider.HCaptcha, new[] { typeof(HCaptchaJS) }, typeof(ReCaptchaV2JS))]
	public void ProviderRegistersWhatItsComponentsInject(CaptchaProvider provider, Type[] injected, Type other)
	{
		var builder = WebApplication.CreateBuilder();
		builder.Services.AddRazorComponents().AddInteractiveServerComponents();
		builder.Services.AddCaptcha(options => options.CaptchaProvider = provider);
		using var app = builder.Build();
		// Not disposed: the adapters would then call into a browser.
		var scope = app.Services.CreateScope();

		Assert.All(injected, type => Assert.NotNull(scope.ServiceProvider.GetRequiredService(type)));
		Assert.IsType<DomFileInjector>(scope.ServiceProvider.GetRequiredService<IDomFileInjector>());
		// GetService returns null for the other provider's adapter instead of throwing.
		Assert.Null(scope.ServiceProvider.GetService(other));
		// The configured provider must come through on the resolved options.
		Assert.Equal(provider, scope.ServiceProvider.GetRequiredService<IOptions<CaptchaOptions>>().Value.CaptchaProvider);
	}

	[Fact]
	public void ToActionCopiesEverySettingAndGivesNullForNull()
	{
		var copy = new CaptchaOptions();
		// The delegate copies all three settings onto another instance. Null options give a null
		// delegate, hence the ! before the call.
		new CaptchaOptions { CaptchaProvider = CaptchaProvider.HCaptcha, DisableCaptcha = true, DisableCaptchaValidation = true }
			.ToAction()!(copy);

		Assert.Equal((CaptchaProvider.HCaptcha, true, true), (copy.CaptchaProvider, copy.DisableCaptcha, copy.DisableCaptchaValidation));
		Assert.Null(((CaptchaOptions?)null).ToAction());
	}
}
