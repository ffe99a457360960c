/*
 * Holds captcha settings; validation reports one error when the provider stays at its default,
 * None.
 */
using System.ComponentModel.DataAnnotations;

namespace Jalnovik.Blazor.Captcha;

public class CaptchaOptions : IValidatableObject
{
	[Required]
	public CaptchaProvider CaptchaProvider { get; set; } = CaptchaProvider.None; 

	public bool DisableCaptcha { get; set; } = false;

	public bool DisableCaptchaValidation { get; set; } = false;

	/// <summary>
	/// Runs lazily: the check happens only when the returned sequence is enumerated.
	/// </summary>
	public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
	{
		if (CaptchaProvider == Blazor.Captcha.CaptchaProvider.None)
		{
			yield return new ValidationResult("Misconfigured: CaptchaProvider has invalid value.");
		}

		yield break;
	}
}
