using Microsoft.Extensions.Options;

namespace Jalnovik.Blazor.Captcha;

[OptionsValidator]
public partial class CaptchaOptionsValidator : IValidateOptions<CaptchaOptions>
{
}
