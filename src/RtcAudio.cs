/*
 * Runs two-way audio for a support session over WebRTC and does its signalling through JSON posts
 * on a cloned Client. Start runs a receive loop and, when sending is enabled, a publish loop. The
 * receive loop polls status every 3 seconds and rebuilds a receive-only peer when the remote
 * publication or generation changes. The publish loop offers a send-only peer, waits for it to
 * connect, streams microphone or synthetic tone audio, and retries 10 seconds after each end.
 * Audio is PCMU at 8 kHz, converted to and from 16-bit little-endian PCM, with one lock guarding
 * peers, microphone and speaker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Codecs;
using NAudio.Wave;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace PriroFen {
  sealed class RtcAudio : IDisposable {
    readonly Client client;
    readonly long expires;
    readonly bool send, synthetic;
    readonly Action<byte[]>? received;
    readonly CancellationTokenSource cancel = new CancellationTokenSource();
    readonly object gate = new object();
    readonly List<RTCPeerConnection> peers = new List<RTCPeerConnection>();
    WaveInEvent? microphone;
    WaveOutEvent? speaker;
    BufferedWaveProvider? playback;
    Task? running;
    long playbackRetryAt;
    public readonly string Session;
    public readonly bool MicrophoneEnabled;
    public volatile bool Sending, Receiving;
    public volatile int ReceivedPackets, SentPackets;
    public string LastError = "";
    public RtcAudio(Client original, string session, long expires, bool send, bool synthetic = false, Action<byte[]>? received = null) {
      // The separate Client carries this session's id and mode, and Start's finally disposes it
      // once both loops end.
      client = new Client(original.Server, null) { Id = original.Id, Token = original.Token, Mode = "support", SessionId = session };
      Session = session; this.expires = expires; this.send = send; MicrophoneEnabled = send; this.synthetic = synthetic; this.received = received;
    }
    /// <summary>
    /// Every loop and callback checks this, so the session winds down by itself once the wall-clock
    /// millisecond time reaches expires, even without Dispose.
    /// </summary>
    bool Active => !cancel.IsCancellationRequested && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < expires;
    string Path(string direction, string action) => "/api/support/device/audio/" + direction + "/" + action;
    /// <summary>
    /// Registers the new peer under the gate and re-checks Active there, so a concurrent Dispose
    /// cannot miss it. If the session is already inactive, the peer is closed and
    /// OperationCanceledException is thrown, which both loops treat as a quiet exit.
    /// </summary>
    RTCPeerConnection Peer(MediaStreamStatusEnum direction) {
      var configuration = new RTCConfiguration { iceServers = new List<RTCIceServer> { new RTCIceServer { urls = "stun:stun.cloudflare.com:3478" } } };
      var c = new RTCPeerConnection(configuration);
      c.addTrack(new MediaStreamTrack(new List<AudioFormat> { new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU) }, direction));
      lock (gate) {
        if (!Active) { c.close(); throw new OperationCanceledException(); }
        peers.Add(c);
      }
      return c;
    }
    async Task Gather(RTCPeerConnection peer) {
      var watch = Stopwatch.StartNew();
      while (Active && peer.iceGatheringState != RTCIceGatheringState.complete && watch.ElapsedMilliseconds < 7000) await Task.Delay(50, cancel.Token);
      cancel.Token.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// The finally disposes this object when both loops finish, whether they end by expiry,
    /// cancellation or an escaped exception.
    /// </summary>
    public void Start() { running = Task.Run(async () => { try { await Task.WhenAll(ReceiveLoop(), send ? PublishLoop() : Task.CompletedTask); } finally { Dispose(); client.Dispose(); } }); }
    /// <summary>
    /// An empty id means nothing was opened remotely; close failures are swallowed so cleanup
    /// continues.
    /// </summary>
    async Task CloseRemote(string direction, string id) { if (id != "") { try { await client.PostJson(Path(direction, "close"), new { id }); } catch {} } }
    void ClosePeer(RTCPeerConnection? peer) { if (peer == null) return; peer.close(); lock (gate) peers.Remove(peer); }
    async Task ReceiveLoop() {
      RTCPeerConnection? peer = null; string id = ""; string generation = "";
      try { while (Active) {
        try {
          var status = await client.PostJson(Path("in", "status"), new { });
          if (!Active) return;
          bool published = Convert.ToBoolean(status["enabled"]) && Convert.ToBoolean(status["published"]);
          string next = Convert.ToString(status["generation"])!;
          // Tears down on unpublish, a new generation or a failed peer. For example, generation
          // "a" then "b" closes everything and resets generation to "", and the next block
          // subscribes again in the same pass.
          if (!published || next != generation || peer != null && peer.connectionState == RTCPeerConnectionState.failed) {
            ClosePeer(peer); peer = null; Receiving = false; await CloseRemote("in", id); id = ""; generation = ""; StopSpeaker();
          }
          if (published && peer == null) {
            peer = Peer(MediaStreamStatusEnum.RecvOnly);
            peer.OnRtpPacketReceived += (endpoint, type, packet) => {
              if (!Active || type != SDPMediaTypesEnum.audio || packet.Header.PayloadType != (int)SDPWellKnownMediaFormatsEnum.PCMU) return;
              try {
                var linear = new byte[packet.Payload.Length * 2];
                // Each mu-law byte becomes one 16-bit sample stored low byte first, so a 160-byte
                // payload yields 320 bytes.
                for (int i = 0; i < packet.Payload.Length; i++) { short s = MuLawDecoder.MuLawToLinearSample(packet.Payload[i]); linear[i * 2] = (byte)s; linear[i * 2 + 1] = (byte)(s >> 8); }
                ReceivedPackets++; Receiving = true;
                // The callback takes precedence; in synthetic mode with no callback, packets are
                // counted but not played.
                if (received != null) received(linear); else if (!synthetic) Play(linear);
              } catch (Exception exception) { LastError = exception.Message; }
            };
            var subscribed = await client.PostJson(Path("in", "subscribe"), new { });
            // The id is kept before the Active check so the finally can close this subscription
            // remotely.
            id = (string)subscribed["id"];
            if (!Active) return;
            var offer = (Dictionary<string, object?>)subscribed["sessionDescription"];
            if (peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = (string)offer["sdp"]! }) != SetDescriptionResultEnum.OK) throw new Exception("無法接收老師語音格式");
            await peer.setLocalDescription(peer.createAnswer(null));
            await Gather(peer);
            await client.PostJson(Path("in", "answer"), new { id, sdp = peer.localDescription.sdp.ToString() });
            // Recorded only after the answer is posted, so later polls with the same generation
            // leave the working peer alone.
            generation = next;
          }
        } catch (OperationCanceledException) { return; } catch (Exception exception) { LastError = exception.Message; ClosePeer(peer); peer = null; Receiving = false; await CloseRemote("in", id); id = ""; generation = ""; StopSpeaker(); }
        // Cancellation during this wait escapes to the outer catch and ends the loop.
        await Task.Delay(3000, cancel.Token);
      } } catch (OperationCanceledException) {} finally { Receiving = false; ClosePeer(peer); StopSpeaker(); await CloseRemote("in", id); }
    }
    async Task PublishLoop() {
      while (Active) {
        RTCPeerConnection? peer = null; string id = "";
        try {
          try {
            peer = Peer(MediaStreamStatusEnum.SendOnly);
            await peer.setLocalDescription(peer.createOffer(null));
            await Gather(peer);
            string offer = peer.localDescription.sdp.ToString();
            // Takes the first "a=mid:" value from the offer; if no such line exists, First throws,
            // which is logged and retried after 10 seconds.
            string mid = offer.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).First(line => line.StartsWith("a=mid:")).Substring(6);
            var published = await client.PostJson(Path("out", "publish"), new { sdp = offer, mid });
            id = (string)published["id"];
            if (!Active) return;
            var answer = (Dictionary<string, object?>)published["sessionDescription"];
            if (peer.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = (string)answer["sdp"]! }) != SetDescriptionResultEnum.OK) throw new Exception("無法傳送學生語音格式");
            // Waits at most 150 × 100 ms = 15 seconds for the connection.
            for (int wait = 0; wait < 150 && Active && peer.connectionState != RTCPeerConnectionState.connected; wait++) await Task.Delay(100, cancel.Token);
            if (!Active) return;
            if (peer.connectionState != RTCPeerConnectionState.connected) throw new Exception("語音連線逾時");
            await client.PostJson(Path("out", "ready"), new { id });
            if (!Active) return;
            if (!synthetic) {
              lock (gate) {
                // Re-checked under the gate because Dispose stops the microphone under the same
                // lock; this keeps a microphone from starting after shutdown.
                if (!Active) return;
                // At 8 kHz, 16-bit mono, a 20 ms buffer holds 160 samples (320 bytes), which is
                // one 160-byte PCMU frame.
                microphone = new WaveInEvent { WaveFormat = new WaveFormat(8000, 16, 1), BufferMilliseconds = 20, NumberOfBuffers = 3 };
                microphone.DataAvailable += (sender, args) => {
                  if (!Active || !Sending) return;
                  try {
                    var payload = new byte[args.BytesRecorded / 2];
                    // Combines little-endian byte pairs into samples; payload length is half of
                    // BytesRecorded.
                    for (int i = 0; i < payload.Length; i++) payload[i] = MuLawEncoder.LinearToMuLawSample((short)(args.Buffer[i * 2] | (args.Buffer[i * 2 + 1] << 8)));
                    peer.SendAudio((uint)payload.Length, payload);
                    SentPackets++;
                  } catch (Exception exception) { LastError = exception.Message; }
                };
                // Clearing Sending ends the loop below, which starts cleanup and a later retry.
                microphone.RecordingStopped += (sender, args) => { Sending = false; if (args.Exception != null) LastError = "麥克風無法使用：" + args.Exception.Message; };
                Sending = true;
                microphone.StartRecording();
              }
            } else Sending = true;
            // Runs while sending and connected, ticking every 20 ms. In synthetic mode each tick
            // sends one 160-sample frame, and n keeps the tone's phase continuous across frames.
            for (int n = 0; Active && Sending && peer.connectionState == RTCPeerConnectionState.connected; n++) {
              if (synthetic) {
                byte[] payload = new byte[160];
                // Sample index n*160+x at 8000 Hz gives a 440 Hz sine with amplitude 1500.
                for (int x = 0; x < payload.Length; x++) payload[x] = MuLawEncoder.LinearToMuLawSample((short)(Math.Sin(((n * 160 + x) * 2 * Math.PI * 440) / 8000) * 1500));
                peer.SendAudio(160, payload); SentPackets++;
              }
              await Task.Delay(20, cancel.Token);
            }
          } catch (OperationCanceledException) { return; } catch (Exception exception) { LastError = exception.Message; }
        } finally {
          // Runs on every exit, including the early returns, so the microphone, peer and remote
          // publication are always released.
          Sending = false; StopMicrophone(); ClosePeer(peer); await CloseRemote("out", id);
        }
        // Waits 10 seconds before building a fresh publication.
        if (Active) { try { await Task.Delay(10000, cancel.Token); } catch (OperationCanceledException) { return; } }
      }
    }
    void Play(byte[] bytes) {
      lock (gate) {
        if (!Active) return;
        if (speaker == null) {
          // After a device failure, output is not retried until playbackRetryAt, and packets
          // arriving before then are dropped.
          if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < playbackRetryAt) return;
          try {
            // A 500 ms buffer that discards overflow keeps latency bounded when output falls
            // behind.
            playback = new BufferedWaveProvider(new WaveFormat(8000, 16, 1)) { BufferDuration = TimeSpan.FromMilliseconds(500), DiscardOnBufferOverflow = true };
            speaker = new WaveOutEvent { DesiredLatency = 120 };
            speaker.Init(playback);
            speaker.Play();
          } catch (Exception exception) {
            LastError = "無法播放老師聲音，請確認耳機或喇叭：" + exception.Message;
            StopSpeaker();
            playbackRetryAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10000;
            return;
          }
        }
        // playback is set here, because StopSpeaker clears it together with speaker and the block
        // above creates both.
        playback.AddSamples(bytes, 0, bytes.Length);
      }
    }
    void StopMicrophone() { lock (gate) { if (microphone != null) { try { microphone.StopRecording(); } catch {} microphone.Dispose(); microphone = null; } } }
    /// <summary>
    /// Clears playback even when no speaker exists, so Play always recreates the pair together.
    /// </summary>
    void StopSpeaker() { lock (gate) { if (speaker != null) { speaker.Stop(); speaker.Dispose(); speaker = null; } playback = null; } }
    public void Dispose() {
      // Cancelling first makes Active false, so loops and callbacks stop before the devices and
      // peers are released.
      if (!cancel.IsCancellationRequested) cancel.Cancel();
      Receiving = Sending = false;
      StopMicrophone();
      StopSpeaker();
      lock (gate) {
        // Iterates a snapshot of the peer list.
        foreach (var peer in peers.ToArray()) peer.close();
        peers.Clear();
      }
    }
    /// <summary>
    /// Round-trips five samples through mu-law and returns 41 if any error exceeds 1000, otherwise
    /// 0.
    /// </summary>
    public static int CodecSelfTest() {
      foreach (short sample in new short[] { -20000, -1000, 0, 1000, 20000 })
        if (Math.Abs(MuLawDecoder.MuLawToLinearSample(MuLawEncoder.LinearToMuLawSample(sample)) - sample) > 1000) return 41;
      return 0;
    }
  }
}
