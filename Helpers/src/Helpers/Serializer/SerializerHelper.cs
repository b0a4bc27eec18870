/*
 * Turns any object into JSON text for logging and returns an error text instead of throwing.
 */
using System;
using Newtonsoft.Json;

namespace Helpers.Serializer
{
    public static class SerializerHelper
    {
        /// <summary>
        /// Skips reference loops, writes enums by name, and marks each serialization error handled
        /// so that a failing member is left out.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() },
            Error = (sender, args) => args.ErrorContext.Handled = true,
        };

        /// <summary>The object as JSON, for the log; never throws.</summary>
        public static string ToJSON(object value)
        {
            try
            {
                return JsonConvert.SerializeObject(value, Settings);
            }
            catch (Exception ex)
            {
                // Gives "<TypeName: message>". For a null value the name is empty.
                return string.Format("<{0}: {1}>", value?.GetType().Name, ex.Message);
            }
        }
    }
}
