using Helpers.Serializer;

namespace Helpers.ToPrint
{
    public static class Helpers
    {
        /// <summary>Writes the object to the log as JSON and returns that text.</summary>
        public static string ToPrint<T>(this T value)
        {
            var text = SerializerHelper.ToJSON(value);
            global::Helpers.Log.Log.WriteLine("{0}: {1}", typeof(T).Name, text);
            return text;
        }
    }
}
