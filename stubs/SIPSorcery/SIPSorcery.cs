// Stand-in for the SIPSorcery WebRTC library (SIPSorcery.Net, SIPSorceryMedia.Abstractions), which NuGet
// does not serve here; written from RtcAudio's calls, with only the members it uses. There is no ICE,
// DTLS or SRTP: each peer owns a loopback UDP socket that its SDP names, a check datagram stands in
// for ICE, and audio travels as plain RTP.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions {
  public enum SDPWellKnownMediaFormatsEnum { PCMU = 0 }
  public sealed class AudioFormat {
    public readonly int FormatID;
    public AudioFormat(SDPWellKnownMediaFormatsEnum format) { FormatID = (int)format; }
  }
}

namespace SIPSorcery.Net {
  public enum SDPMediaTypesEnum { audio }
  public enum MediaStreamStatusEnum { SendOnly, RecvOnly }
  public enum RTCSdpType { offer, answer }
  public enum SetDescriptionResultEnum { OK, Error }
  public enum RTCIceGatheringState { gathering, complete }
  public enum RTCPeerConnectionState { @new, connected, failed }
  public sealed class RTCIceServer { public string urls = ""; }
  public sealed class RTCConfiguration { public List<RTCIceServer> iceServers = new List<RTCIceServer>(); }
  public sealed class RTCSessionDescriptionInit { public RTCSdpType type; public string sdp = ""; }
  public sealed class MediaStreamTrack {
    public readonly List<AudioFormat> Formats;
    public readonly MediaStreamStatusEnum Direction;
    public MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum direction) { Formats = formats; Direction = direction; }
  }
  public sealed class RTPHeader { public int PayloadType; }
  public sealed class RTPPacket { public readonly RTPHeader Header = new RTPHeader(); public byte[] Payload = Array.Empty<byte>(); }
  /// <summary>
  /// Checks go to the remote every 100 ms until it is heard, then every second; hearing it makes
  /// the peer connected, and 5 s of silence after that makes it failed. ICE servers are not contacted.
  /// </summary>
  public sealed class RTCPeerConnection {
    static readonly byte[] check = { 0 };
    readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    readonly uint ssrc = (uint)Random.Shared.Next();
    readonly Timer timer;
    MediaStreamTrack? track;
    IPEndPoint? remote;
    int payloadType;
    ushort sequence;
    uint timestamp;
    long heard, checkedAt;
    volatile bool closed;
    public RTCSessionDescriptionInit localDescription { get; private set; } = new RTCSessionDescriptionInit();
    public RTCIceGatheringState iceGatheringState { get; private set; }
    public RTCPeerConnectionState connectionState { get; private set; }
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;
    public RTCPeerConnection(RTCConfiguration configuration) { timer = new Timer(_ => Check(), null, 100, 100); _ = Receive(); }
    public void addTrack(MediaStreamTrack track) { this.track = track; }
    public RTCSessionDescriptionInit createOffer(object? options) => Describe(RTCSdpType.offer);
    public RTCSessionDescriptionInit createAnswer(object? options) => Describe(RTCSdpType.answer);
    RTCSessionDescriptionInit Describe(RTCSdpType type) {
      int port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
      return new RTCSessionDescriptionInit { type = type, sdp = $"v=0\r\no=- {ssrc} 0 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" +
        $"m=audio {port} RTP/AVP {string.Join(" ", track!.Formats.Select(f => f.FormatID))}\r\na=mid:0\r\na={track.Direction.ToString().ToLowerInvariant()}\r\n" };
    }
    public Task setLocalDescription(RTCSessionDescriptionInit description) { localDescription = description; iceGatheringState = RTCIceGatheringState.complete; return Task.CompletedTask; }
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description) {
      var lines = description.sdp.Split('\n').Select(line => line.Trim()).ToArray();
      var media = lines.FirstOrDefault(line => line.StartsWith("m=audio "))?.Split(' ');
      var address = lines.FirstOrDefault(line => line.StartsWith("c=IN IP4 "))?.Substring(9);
      if (media == null || media.Length < 4 || !int.TryParse(media[1], out int port) || !IPAddress.TryParse(address, out var ip)) return SetDescriptionResultEnum.Error;
      var common = track!.Formats.Select(f => f.FormatID).Where(f => media.Skip(3).Contains(f.ToString())).ToList();
      if (common.Count == 0) return SetDescriptionResultEnum.Error;
      payloadType = common[0]; remote = new IPEndPoint(ip, port);
      return SetDescriptionResultEnum.OK;
    }
    void Check() {
      try {
        if (closed || remote == null) return;
        long now = Environment.TickCount64;
        if (heard == 0 || now - checkedAt >= 1000) { checkedAt = now; socket.Send(check, check.Length, remote); }
        if (heard != 0 && connectionState == RTCPeerConnectionState.@new) connectionState = RTCPeerConnectionState.connected;
        else if (connectionState == RTCPeerConnectionState.connected && now - heard > 5000) connectionState = RTCPeerConnectionState.failed;
      } catch {}
    }
    async Task Receive() {
      while (!closed) {
        try {
          var received = await socket.ReceiveAsync();
          heard = Environment.TickCount64;
          var b = received.Buffer;
          // RTP version 2 in the top bits; the payload follows the 12-byte header and its CSRCs.
          if (b.Length >= 12 && b[0] >> 6 == 2) OnRtpPacketReceived?.Invoke(received.RemoteEndPoint, SDPMediaTypesEnum.audio, new RTPPacket { Header = { PayloadType = b[1] & 127 }, Payload = b[(12 + 4 * (b[0] & 15))..] });
        } catch {}
      }
    }
    /// <summary>Once connected, sends payload as one RTP packet whose timestamp then grows by duration.</summary>
    public void SendAudio(uint duration, byte[] payload) {
      if (closed || connectionState != RTCPeerConnectionState.connected) return;
      var packet = new byte[12 + payload.Length];
      packet[0] = 0x80; packet[1] = (byte)payloadType;
      BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequence++);
      BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
      BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);
      payload.CopyTo(packet, 12); timestamp += duration;
      socket.Send(packet, packet.Length, remote);
    }
    public void close() { closed = true; timer.Dispose(); socket.Dispose(); }
  }
}
