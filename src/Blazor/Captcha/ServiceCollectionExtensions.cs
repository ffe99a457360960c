/*
 * Registers captcha options and the scoped JavaScript interop services for the chosen provider.
 * AddCaptcha runs the caller's callback on a local object, feeds copies of its values into options
 * validated at startup, and switches on its provider to add services.
 */
using Jalnovik.Blazor.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using System.Diagnostics.CodeAnalysis;

namespace Jalnovik.Blazor.Captcha;

public static class ServiceCollectionExtensions
{
	public static void AddGoogleReCaptchaSerivce(this IServiceCollection services)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Scoped like IJSRuntime, which each adapter takes.
		services.TryAddScoped<IDomFileInjector, DomFileInjector>();
		// A factory lets the logger be optional, since GetService returns null when unregistered;
		// the runtime and injector must resolve.
		services.TryAddScoped(sp => new ReCaptchaV2JS(sp.GetRequiredService<IJSRuntime>(), sp.GetRequiredService<IDomFileInjector>(), sp.GetService<ILogger<ReCaptchaV2JS>>()));
		services.TryAddScoped<ReCaptchaV3JS>();
	}

	/// <summary>
	/// Registers the captcha options.
	/// </summary>
	/// <param name="services">The <see cref="IServiceCollection"/> to add the options to.</param>
	/// <param name="configureOptions">Configures the provider.</param>
	public static void AddCaptcha(this IServiceCollection services, Action<CaptchaOptions>? configureOptions = null)
	{
		ArgumentNullException.ThrowIfNull(services);

		// Read config off the callback
		CaptchaOptions wrappedOptions = new CaptchaOptions();
		// Make sure we respect requested configuration before we move on.
		configureOptions?.Invoke(wrappedOptions);

		// Provider comes from the local copy, so later configuration of these options cannot
		// change which services get registered.
		services.AddOptionsWithValidateOnStart<CaptchaOptions>()
			.Configure(wrappedOptions.ToAction());
		// TryAddEnumerable keeps a single validator registration when AddCaptcha is called more
		// than once.
		services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<CaptchaOptions>, CaptchaOptionsValidator>());

		switch (wrappedOptions.CaptchaProvider)
		{
			case CaptchaProvider.ReCaptcha:
				services.AddGoogleReCaptchaSerivce();
				break;
			case CaptchaProvider.HCaptcha:
				services.TryAddScoped<IDomFileInjector, DomFileInjector>();
				services.TryAddScoped<HCaptchaJS>();
				break;

			case CaptchaProvider.None:
			default:
				// Do nothing.
				break;
		}
	}

	[return: MaybeNull]
	public static Action<CaptchaOptions> ToAction([MaybeNull] this CaptchaOptions wrappedOptions) =>
		wrappedOptions == null
			? null
			: (CaptchaOptions options) =>
			{
				// A CaptchaOptions property not copied here loses its configured value and keeps
				// the default.
				options.CaptchaProvider = wrappedOptions.CaptchaProvider;
				options.DisableCaptcha = wrappedOptions.DisableCaptcha;
				options.DisableCaptchaValidation = wrappedOptions.DisableCaptchaValidation;
			};
}
