namespace Jalnovik.ComponentModel.Blazor;

/// <summary>
/// A component shown in a light or a dark theme.
/// </summary>
public interface IUIThemeParameters
{
	bool IsDarkTheme { get; set; }
}

/// <summary>
/// Marks a component that implements <see cref="IUIThemeParameters"/>; carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UIThemeParametersAttribute : Attribute
{
}
