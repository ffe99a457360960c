namespace Jalnovik.ComponentModel.Blazor;

/// <summary>
/// A component whose element carries a DOM id from its parameters.
/// </summary>
public interface IDomIdParameters
{
	string Id { get; set; }
}

/// <summary>
/// Marks a component that implements <see cref="IDomIdParameters"/>; carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DomIdParametersAttribute : Attribute
{
}
