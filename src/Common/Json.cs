/*
 * Thin helpers for signaling messages, a new JavaScriptSerializer per call, with objects read as
 * string-keyed maps.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GarteDor.Common
{
    // JSON des messages de signalisation, via le JavaScriptSerializer du framework.
    public static class Json
    {
        public static Dictionary<string, object> Parse(string s) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s); }
        public static string Write(object o) { return new JavaScriptSerializer().Serialize(o); }
        /// <summary>
        /// Null for a null map, a missing key or a null value; other values become text, so 5 gives
        /// "5".
        /// </summary>
        public static string Str(Dictionary<string, object> m, string key) { object v; return m != null && m.TryGetValue(key, out v) ? v?.ToString() : null; }
    }
}
