/*
 * Writes a color number as lowercase hex padded to at least six digits and reads it back by
 * parsing base-16 text; for example, 0xFF8800 is written as "ff8800".
 */
using Newtonsoft.Json;
using System;

namespace RenviRio.Parameters
{
    public class HexColorConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((uint)value).ToString("x6"));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return Convert.ToUInt32(reader.Value.ToString(), 16);
        }
    }
}
