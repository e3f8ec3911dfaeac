/*
 * A System.Text.Json converter that writes DateOnly as a string in one fixed format, "yyyy-MM-dd"
 * unless another is given. It reads back only strings in exactly that format.
 */
using System.Text.Json.Serialization;

namespace Framework.Core.Utils
{
    public class DateOnlyConverter : JsonConverter<DateOnly>
    {
        private readonly string _sFormat;

        public DateOnlyConverter()
            : this(null)
        {
        }

        public DateOnlyConverter(string sFormat)
        {
            _sFormat = sFormat ?? "yyyy-MM-dd";
        }

        public override DateOnly Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            string? sText = reader.GetString();
            // A string in any other layout makes ParseExact throw, and so does a JSON null, which
            // yields a null string.
            return DateOnly.ParseExact(sText!, _sFormat);
        }

        public override void Write(System.Text.Json.Utf8JsonWriter writer, DateOnly value, System.Text.Json.JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString(_sFormat));
    }
}
