/*
 * Stores any object in the ASP.NET Core session as a JSON string under a key and reads it back
 * through Newtonsoft.Json.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace DistribucionUtilidades.Models
{
    public static class SessionHelper
    {
        public static void SetObjectAsJson(ISession session, string key, object value)
        {
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static T GetObjectFromJson<T>(ISession session, string key)
        {
            var value = session.GetString(key);
            // A key that was never set returns default(T), which is null for classes, instead of
            // throwing.
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }
    }
}
