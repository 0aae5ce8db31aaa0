/*
 * Integration tests that start the stub support server on a free loopback port and drive RtcAudio
 * against it. They cover a device hearing its own synthetic tone through the relay, a second
 * device hearing a publisher until it is disposed, a device in another session hearing nothing, a
 * refused connection, and the exception text of a refused call. Each test polls with Until and
 * then asserts, so a timeout shows up as a failed assertion rather than a hang.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace PriroFen {
  public class AudioTests {
    static async Task<WebApplication> Serve() {
      // Port 0 lets the OS choose a free port, and app.Urls holds the real bound address once
      // StartAsync has finished.
      var app = SupportServer.Build(new[] { "--urls", "http://127.0.0.1:0" });
      await app.StartAsync();
      return app;
    }
    static Client Device(string server, string id) => new Client(server, null) { Id = id, Token = "t-" + id };
    static long In(int seconds) => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + seconds * 1000L;
    /// <summary>
    /// Polls every 100 ms for at most seconds × 10 tries and returns quietly on timeout, so only
    /// the assertions that follow report a failure.
    /// </summary>
    static async Task Until(Func<bool> done, int seconds) { for (int i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100); }

    [Fact]
    public void CodecIsSound() => Assert.Equal(0, RtcAudio.CodecSelfTest());

    [Fact]
    public async Task SpeaksAndHearsItsOwnToneThroughTheRelay() {
      await using var app = await Serve();
      using var client = Device(app.Urls.First(), "d1");
      var samples = new List<short>();
      // Joins each byte pair little-endian into a 16-bit sample; for example the bytes 0x18 and
      // 0xFC give 0xFC18, which becomes -1000 as a short.
      var audio = new RtcAudio(client, "s1", In(30), true, true, linear => { lock (samples) for (int i = 0; i < linear.Length; i += 2) samples.Add((short)(linear[i] | linear[i + 1] << 8)); });
      audio.Start();
      await Until(() => { lock (samples) return samples.Count >= 8000; }, 20);
      audio.Dispose();
      // Takes the first 8000 samples, one second at the 8 kHz rate of PCMU.
      short[] second; lock (samples) second = samples.Take(8000).ToArray();
      Assert.Equal(8000, second.Length);
      Assert.InRange(second.Max(s => Math.Abs((int)s)), 1400, 1600);
      // Each cycle crosses zero twice, so 860 to 900 sign changes across the second mean 430 to
      // 450 cycles of the tone.
      Assert.InRange(second.Zip(second.Skip(1)).Count(pair => pair.First < 0 != pair.Second < 0), 860, 900);
      Assert.True(audio.SentPackets >= 50 && audio.ReceivedPackets >= 50);
    }

    [Fact]
    public async Task ListenerHearsAPublisherUntilItIsDisposed() {
      await using var app = await Serve();
      using var speaking = Device(app.Urls.First(), "d1");
      using var listening = Device(app.Urls.First(), "d2");
      var publisher = new RtcAudio(speaking, "s2", In(30), true, true);
      // The listener is started before the publisher, so it must pick up a publication that only
      // appears later.
      var listener = new RtcAudio(listening, "s2", In(30), false);
      // A device of another session hears nothing of s2.
      var outsider = new RtcAudio(listening, "s9", In(30), false, true);
      listener.Start(); publisher.Start(); outsider.Start();
      await Until(() => listener.ReceivedPackets > 10, 20);
      Assert.True(listener.Receiving);
      // No speaker opens here, so the packets are counted and RtcAudio tells why it stays silent.
      Assert.StartsWith("無法播放老師聲音", listener.LastError);
      publisher.Dispose();
      // Disposing the publisher must drive the listener's Receiving back to false within ten
      // seconds.
      await Until(() => !listener.Receiving, 10);
      Assert.False(listener.Receiving);
      // The outsider shares a client with the listener and differs only in session, so its zero
      // count shows that the relay is scoped by session.
      Assert.Equal(0, outsider.ReceivedPackets);
      listener.Dispose(); outsider.Dispose();
    }

    [Fact]
    public async Task RefusedConnectionLeavesLastErrorAndNoPackets() {
      var vacant = new TcpListener(IPAddress.Loopback, 0);
      // Binds to learn a free port and then stops listening, so that connecting to that port is
      // refused.
      vacant.Start(); int port = ((IPEndPoint)vacant.LocalEndpoint).Port; vacant.Stop();
      using var client = Device("http://127.0.0.1:" + port, "d3");
      var audio = new RtcAudio(client, "s3", In(10), true, true);
      audio.Start();
      await Until(() => audio.LastError != "", 5);
      audio.Dispose();
      Assert.Contains("refused", audio.LastError);
      Assert.Equal(0, audio.SentPackets + audio.ReceivedPackets);
    }

    [Fact]
    public async Task ServerRefusalThrowsWithStatusAndText() {
      await using var app = await Serve();
      using var client = Device(app.Urls.First(), "d4");
      // Device d4 never published, so the id "gone" matches no publication and the server answers
      // 404 with the text "unknown publication", which both end up in the exception message.
      var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.PostJson("/api/support/device/audio/out/ready", new { id = "gone" }));
      Assert.Contains("404", error.Message);
      Assert.Contains("unknown publication", error.Message);
    }
  }
}
