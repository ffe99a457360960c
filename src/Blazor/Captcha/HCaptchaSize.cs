/*
 * Lists the three display sizes a captcha widget can take.
 */
namespace Jalnovik.Blazor.Captcha
{
    public enum HCaptchaSize
    {
        Normal,
        Compact,
        Invisible
    }
}
