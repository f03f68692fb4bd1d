/*
 * Turns HTTP response bodies into UTF-8 text and JSON into objects with case-insensitive property
 * names, reporting failures as default or null; only ReadContentAsString lets exceptions through.
 */
using System.Text;
using System.Text.Json;

namespace Lorrinia.Infrastructure.Utilities;

public static class JsonDeserializer
{
  private static JsonSerializerOptions? _options = new() { PropertyNameCaseInsensitive = true };

  public static T? Deserialize<T>(string jsonString)
  {
    try
    {
      return JsonSerializer.Deserialize<T>(jsonString, _options);
    }
    catch
    {
      // Malformed JSON or a type mismatch gives default, which a caller cannot tell apart from a
      // JSON null body.
      return default;
    }
  }

  public static async Task<T?> DeserializeAsync<T>(HttpResponseMessage responseMessage)
  {
    try
    {
      return Deserialize<T>(await ReadContentAsString(responseMessage));
    }
    catch
    {
      return default;
    }
  }

  public static async Task<string?> DeserializeToStringAsync(HttpResponseMessage responseMessage)
  {
    try
    {
      return await ReadContentAsString(responseMessage);
    }
    catch
    {
      return null;
    }
  }

  public static async Task<string> ReadContentAsString(HttpResponseMessage responseMessage)
  {
    // The bytes are decoded as UTF-8 whatever charset the response declares.
    var content = await responseMessage.Content.ReadAsByteArrayAsync();
    return Encoding.UTF8.GetString(content);
  }
}
