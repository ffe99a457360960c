/*
 * Runs the example app with interactive server components and registers the captcha services,
 * taking the provider from the Captcha:Provider configuration value.
 */
using Jalnovik.Blazor.Captcha;
using Jalnovik.Blazor.Captcha.Example.Components;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents()
	.AddInteractiveServerComponents();
builder.Services.AddCaptcha(options =>
	options.CaptchaProvider = builder.Configuration.GetValue<CaptchaProvider>("Captcha:Provider"));

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
	.AddInteractiveServerRenderMode();

app.Run();
