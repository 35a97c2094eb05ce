// Stand-in for System.DateOnly (net48 lacks it): a date, read and written as yyyy-MM-dd only.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

[JsonConverter(typeof(DateOnlyJsonConverter))]
internal readonly record struct DateOnly(int Year, int Month, int Day)
{
    /// <summary>
    /// Always yyyy-MM-dd here; System.DateOnly.ToString follows the current culture's short date
    /// pattern.
    /// </summary>
    public override string ToString() => $"{Year:D4}-{Month:D2}-{Day:D2}";
}

internal sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        DateTime.TryParseExact(reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, default, out var d)
            ? new(d.Year, d.Month, d.Day) : throw new JsonException("Not a yyyy-MM-dd date.");

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
}
