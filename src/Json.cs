/*
 * Wraps JavaScriptSerializer. Write serializes any object, and Object parses text but accepts only
 * a top-level JSON object, which the serializer returns as a string-keyed dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace StarDlc
{
    public static class Json
    {
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer(); }

        public static string Write(object value) { return Serializer().Serialize(value); }

        public static Dictionary<string, object> Object(string text)
        {
            Dictionary<string, object> value = Serializer().DeserializeObject(text) as Dictionary<string, object>;
            if (value == null) throw new InvalidDataException("Ожидался JSON-объект.");
            return value;
        }
    }
}
