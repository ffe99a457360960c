/*
 * Deserialized render result: a success flag and a widget id that may arrive as a JSON number or a
 * JSON string.
 */
using System.Text.Json.Serialization;

namespace Jalnovik.Blazor.Captcha;

internal record CaptchaRenderData
{
    [JsonPropertyName("result")]
    public bool Result { get; set; }

    [JsonPropertyName("widgetId"), JsonConverter(typeof(NumberOrStringToStringConverter))]
    public string WidgetId { get; set; }
}
