namespace Jalnovik.Blazor.Captcha;
// Bridges the c# partial class code compilation with the razor-to-cs generation of a matching implementation
// https://learn.microsoft.com/en-us/aspnet/core/razor-pages/ui-class?view=aspnetcore-10.0
public class _Imports
{
    /// <summary>
    /// Has an empty body, so calling it does nothing.
    /// </summary>
    protected void Execute()
    {
    }
}
