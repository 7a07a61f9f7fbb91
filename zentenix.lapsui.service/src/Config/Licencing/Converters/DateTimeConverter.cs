/*
 * JSON converters that read and write DateTime and nullable DateTime values in one exact UTC
 * layout, "yyyy-MM-dd'T'HH:mm:ss'Z'", with whole seconds and a literal Z. The non-nullable reader
 * throws JsonException on any other layout. The nullable reader returns null instead and writes a
 * null value as an empty string, which it reads back as null.
 */
using zentenix.log;
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace zentenix.lapsui.service.Config.Licencing.Converters
{
    internal class DateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The match is exact: fractional seconds, a numeric offset such as +01:00 or a missing
            // Z all fail. AssumeUniversal with AdjustToUniversal returns a value whose Kind is
            // Utc.
            if (DateTime.TryParseExact(
                reader.GetString(),
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime result))
            {
                return result;
            }
            throw new JsonException("Invalid date format");
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // The value is formatted as it stands, with no conversion to UTC; the Z is literal
            // text, and any fractional seconds are dropped.
            writer.WriteStringValue(value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
        }
    }
    internal class NullableDateTimeConverter : JsonConverter<DateTime?>
    {
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Uses the same exact layout as DateTimeConverter.Read; an empty string or any other
            // text fails the parse.
            if (DateTime.TryParseExact(
                reader.GetString(),
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime result))
            {
                return result;
            }

            // Bad input becomes null instead of an exception, so one malformed date does not fail
            // the whole document.
            return null;
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteStringValue("");
                return;
            }

            writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
        }
    }
}
