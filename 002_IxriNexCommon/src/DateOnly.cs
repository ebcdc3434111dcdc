#if NETFRAMEWORK
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System
{
    /// <summary>
    /// net48 has no DateOnly; this carries the members Common uses, written as "yyyy-MM-dd".
    /// </summary>
    [JsonConverter(typeof(DateOnlyJsonConverter))]
    public readonly struct DateOnly
    {
        private readonly DateTime _date;

        public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

        public override string ToString() => _date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
        {
            public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var date = DateTime.ParseExact(reader.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
                return new DateOnly(date.Year, date.Month, date.Day);
            }

            public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
                => writer.WriteStringValue(value.ToString());
        }
    }
}
#endif
