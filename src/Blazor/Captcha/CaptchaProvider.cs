/*
 * Lists captcha providers; zero, the default, means none is chosen.
 */
namespace Jalnovik.Blazor.Captcha;

public enum CaptchaProvider
{
	None = 0,
	ReCaptcha = 1,
	HCaptcha = 2
}
