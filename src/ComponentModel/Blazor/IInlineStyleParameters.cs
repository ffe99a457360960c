namespace Jalnovik.ComponentModel.Blazor;

/// <summary>
/// A component whose element takes its size, spacing and classes from its parameters.
/// </summary>
public interface IInlineStyleParameters
{
	string? Width { get; set; }

	string? MaxWidth { get; set; }

	string? MaxHeight { get; set; }

	string? Height { get; set; }

	string? Padding { get; set; }

	string? Margin { get; set; }

	string? CssClasses { get; set; }

	string GenerateInlineStyle();
}

/// <summary>
/// Marks a component that implements <see cref="IInlineStyleParameters"/>; carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class InlineStyleParametersAttribute : Attribute
{
}
