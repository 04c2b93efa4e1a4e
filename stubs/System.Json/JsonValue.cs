// Stand-in for the System.Json package, which no registry here serves. It holds only what
// JWTClaims.AudienceList calls (Parse, enumeration, the cast to string) and hands them on to
// System.Text.Json. Enumerating anything but a JSON array, or casting anything but a JSON
// string, throws.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace System.Json
{
    public class JsonValue : IEnumerable<JsonValue>
    {
        private readonly JsonElement element;

        private JsonValue(JsonElement element)
        {
            this.element = element;
        }

        public static JsonValue Parse(string jsonString)
        {
            using (var document = JsonDocument.Parse(jsonString))
            {
                return new JsonValue(document.RootElement.Clone());
            }
        }

        public IEnumerator<JsonValue> GetEnumerator()
        {
            return element.EnumerateArray().Select(item => new JsonValue(item)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static explicit operator string(JsonValue value)
        {
            return value.element.GetString();
        }
    }
}
