using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace FengchaoSetup
{
    internal static class Json
    {
        static readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        // A quoted, escaped JSON string — safe to embed in JS calls and files.
        public static string Str(string value)
        {
            // null becomes an empty JSON string, never the literal null.
            return serializer.Serialize(value ?? "");
        }

        public static string Of(object value)
        {
            return serializer.Serialize(value);
        }

        public static Dictionary<string, object> Parse(string text)
        {
            // The top-level text must be a JSON object.
            return serializer.Deserialize<Dictionary<string, object>>(text);
        }
    }
}
