using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace PriroFen {
  sealed class Client : IDisposable {
    readonly HttpClient http;
    public readonly string Server;
    public string Id = "", Token = "", Mode = "", SessionId = "";
    public Client(string server, HttpMessageHandler? handler) { Server = server; http = new HttpClient(handler ?? new HttpClientHandler()); }
    /// <summary>
    /// POSTs body as JSON to Server + path with the device's token, id, mode and session; a reply
    /// that is not a success throws with its status and text, a success gives its JSON object as
    /// plain values (objects as Dictionary, strings, bools, numbers).
    /// </summary>
    public async Task<Dictionary<string, object>> PostJson(string path, object body) {
      using var request = new HttpRequestMessage(HttpMethod.Post, Server + path) { Content = JsonContent.Create(body) };
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
      request.Headers.Add("X-Device-Id", Id); request.Headers.Add("X-Mode", Mode); request.Headers.Add("X-Session-Id", SessionId);
      using var response = await http.SendAsync(request);
      string text = await response.Content.ReadAsStringAsync();
      if (!response.IsSuccessStatusCode) throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase + ": " + text);
      using var json = JsonDocument.Parse(text);
      return (Dictionary<string, object>)Plain(json.RootElement)!;
    }
    static object? Plain(JsonElement e) => e.ValueKind switch {
      JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Plain(p.Value)),
      JsonValueKind.Array => e.EnumerateArray().Select(Plain).ToList(),
      JsonValueKind.String => e.GetString(),
      JsonValueKind.Number => e.TryGetInt64(out long n) ? n : e.GetDouble(),
      JsonValueKind.True => true, JsonValueKind.False => false, _ => null };
    public void Dispose() => http.Dispose();
  }
}
