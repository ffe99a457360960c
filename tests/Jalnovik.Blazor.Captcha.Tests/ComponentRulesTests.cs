/*
 * Runs the same interface checks against each of the three captcha components, because every
 * component has its own copy of the code. The checks cover the inline style text, the culture
 * fallback, and the ReCaptchaV3 Culture setter.
 */
using System.Globalization;
using Jalnovik.ComponentModel.Blazor;

namespace Jalnovik.Blazor.Captcha.Tests;

/// <summary>
/// The rules that the three components share, each component checked, as each has its own copy.
/// </summary>
public class ComponentRulesTests
{
	public static TheoryData<object> Components => [new HCaptcha(), new ReCaptchaV2(), new ReCaptchaV3()];

	[Theory]
	[MemberData(nameof(Components))]
	public void InlineStyleHoldsOnlyTheSetValuesInOrder(object component)
	{
		var style = (IInlineStyleParameters)component;
		// With nothing set, the style holds only max-width:100%.
		Assert.Equal("max-width:100%;", style.GenerateInlineStyle());

		(style.Margin, style.Height, style.Width, style.MaxWidth) = ("1px", "2em", "300px", null);
		// The values are assigned as margin, height, width, yet come out as width, height, margin.
		// Setting MaxWidth to null drops max-width.
		Assert.Equal("width:300px;height:2em;margin:1px;", style.GenerateInlineStyle());
	}

	[Theory]
	[MemberData(nameof(Components))]
	public void SetDefaultCultureFallsBackToEnglishForAnUnknownName(object component)
	{
		var culture = (ICultureParameters)component;
		culture.SetDefaultCulture("fr-CA");
		Assert.Equal("fr-CA", culture.DefaultCulture.Name);

		// An unreadable name doesn't throw here. It falls back to en-US.
		culture.SetDefaultCulture("not a culture!");
		Assert.Equal("en-US", culture.DefaultCulture.Name);
	}

	[Fact]
	public void ReCaptchaV3CultureReadsTheLanguageAndIgnoresBlankOrSameLanguage()
	{
		var captcha = new ReCaptchaV3 { Culture = "de-AT" };
		// Culture keeps only the language of de-AT, while DefaultCulture gets the full name.
		Assert.Equal("de", captcha.Culture);
		Assert.Equal("de-AT", captcha.DefaultCulture.Name);

		// A blank value is ignored, and DE is the same language as de-AT, so DefaultCulture stays
		// de-AT.
		captcha.Culture = " ";
		captcha.Culture = "DE";
		Assert.Equal("de-AT", captcha.DefaultCulture.Name);

		// Unlike SetDefaultCulture, the setter throws on an unknown name.
		Assert.Throws<CultureNotFoundException>(() => captcha.Culture = "not a culture!");
	}
}
