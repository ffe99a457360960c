using System.Text.Json;

namespace Jalnovik.Blazor.Captcha;

/// <summary>
/// Shape of the JSON text from renderGoogleReCaptchaV2. Property names must match exactly.
/// </summary>
internal record CaptchaRenderData
{
    [System.Text.Json.Serialization.JsonPropertyName("result")]
    public bool Result { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("widgetId"), System.Text.Json.Serialization.JsonConverter(typeof(NumberOrStringToStringConverter))]
    public string WidgetId { get; set; }
}
