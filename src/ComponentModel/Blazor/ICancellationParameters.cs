namespace Jalnovik.ComponentModel.Blazor;

/// <summary>
/// A component whose JS calls take a cancellation token from its parameters.
/// </summary>
public interface ICancellationParameters
{
	CancellationToken OperationCancellationToken { get; set; }
}

/// <summary>
/// Marks a component that implements <see cref="ICancellationParameters"/>; carries no data.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CancellationParametersAttribute : Attribute
{
}
