using System.Globalization;

namespace Jalnovik.ComponentModel.Blazor;

/// <summary>
/// A component that shows its content in a culture.
/// </summary>
public interface ICultureParameters
{
	CultureInfo DefaultCulture { get; set; }

	void SetDefaultCulture(string culture);
}

/// <summary>
/// Marks a component that implements <see cref="ICultureParameters"/>; carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CultureParametersAttribute : Attribute
{
}
