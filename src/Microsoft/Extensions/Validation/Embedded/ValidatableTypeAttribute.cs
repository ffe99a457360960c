/*
 * Marker attribute for classes; it holds no data and takes no arguments.
 */
namespace Microsoft.Extensions.Validation.Embedded;

[global::System.AttributeUsage(global::System.AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : global::System.Attribute
{
    public ValidatableTypeAttribute()
    {
    }
}
