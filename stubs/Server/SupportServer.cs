// Stand-in for PriroFen's support server, which is not in this repository: it answers the device
// audio calls that RtcAudio makes, keeps each support session's publication and subscribers, and
// relays what the publication receives, packet by packet, to every subscriber of that session.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace PriroFen {
  public static class SupportServer {
    sealed class Session {
      public string Publication = "";
      public bool Live;
      public RTCPeerConnection? Publisher;
      public readonly Dictionary<string, RTCPeerConnection> Subscribers = new Dictionary<string, RTCPeerConnection>();
    }
    static void Main(string[] args) => Build(args).Run();
    static RTCPeerConnection Peer(MediaStreamStatusEnum direction) {
      var peer = new RTCPeerConnection(new RTCConfiguration());
      peer.addTrack(new MediaStreamTrack(new List<AudioFormat> { new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU) }, direction));
      return peer;
    }
    public static WebApplication Build(string[] args) {
      var builder = WebApplication.CreateBuilder(args);
      builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
      var app = builder.Build();
      var sessions = new Dictionary<string, Session>();
      app.MapPost("/api/support/device/audio/{direction}/{action}", async (string direction, string action, HttpRequest request) => {
        var body = await request.ReadFromJsonAsync<Dictionary<string, string>>() ?? new Dictionary<string, string>();
        string name = request.Headers["X-Session-Id"].ToString(), call = direction + "/" + action, id = body.GetValueOrDefault("id", "");
        lock (sessions) {
          if (!sessions.TryGetValue(name, out var session)) sessions[name] = session = new Session();
          try {
            switch (call) {
              case "out/publish": {
                var peer = Peer(MediaStreamStatusEnum.RecvOnly);
                if (peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = body.GetValueOrDefault("sdp", "") }) != SetDescriptionResultEnum.OK) { peer.close(); return Results.BadRequest("no common audio format"); }
                peer.setLocalDescription(peer.createAnswer(null));
                peer.OnRtpPacketReceived += (endpoint, type, packet) => { lock (sessions) foreach (var subscriber in session.Subscribers.Values) subscriber.SendAudio((uint)packet.Payload.Length, packet.Payload); };
                session.Publisher?.close();
                session.Publisher = peer; session.Publication = id = Guid.NewGuid().ToString("N"); session.Live = false;
                return Results.Json(new { id, sessionDescription = new { type = "answer", sdp = peer.localDescription.sdp } });
              }
              case "out/ready":
                if (id == "" || id != session.Publication) return Results.NotFound("unknown publication");
                session.Live = true; break;
              case "out/close":
                if (id == session.Publication) { session.Publisher?.close(); session.Publisher = null; session.Publication = ""; session.Live = false; }
                break;
              case "in/status": return Results.Json(new { enabled = session.Publication != "", published = session.Live, generation = session.Live ? session.Publication : "" });
              case "in/subscribe": {
                var peer = Peer(MediaStreamStatusEnum.SendOnly);
                peer.setLocalDescription(peer.createOffer(null));
                session.Subscribers[id = Guid.NewGuid().ToString("N")] = peer;
                return Results.Json(new { id, sessionDescription = new { type = "offer", sdp = peer.localDescription.sdp } });
              }
              case "in/answer":
                if (!session.Subscribers.TryGetValue(id, out var subscriber)) return Results.NotFound("unknown subscriber");
                if (subscriber.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = body.GetValueOrDefault("sdp", "") }) != SetDescriptionResultEnum.OK) return Results.BadRequest("no common audio format");
                break;
              case "in/close":
                if (session.Subscribers.Remove(id, out var closed)) closed.close();
                break;
              default: return Results.NotFound();
            }
            return Results.Json(new { });
          } finally { Console.WriteLine($"{name} {request.Headers["X-Device-Id"]} {call} {id}"); }
        }
      });
      return app;
    }
  }
}
