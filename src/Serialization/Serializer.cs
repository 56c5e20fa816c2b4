/*
 * Converts objects to and from JSON text through Json.NET with its default settings;
 * DbSchema.AreEqual relies on Serialize.
 */
using Newtonsoft.Json;

namespace IxriVex.Serialization
{
  public static class Serializer
  {
    public static string Serialize(object value, Formatting formatting)
    {
      return JsonConvert.SerializeObject(value, formatting);
    }

    /// <summary>
    /// An empty text gives null.
    /// </summary>
    public static T Deserialize<T>(string json)
    {
      return JsonConvert.DeserializeObject<T>(json);
    }
  }
}
