/*
 * Runs one RtcAudio session from the command line for a fixed number of seconds and prints its
 * state and packet counters once a second until the deadline. With the single argument --self-test
 * it runs only the codec self-test and returns that result as the exit code.
 */
using System;
using System.Linq;
using System.Threading;

namespace PriroFen {
  static class Program {
    static int Main(string[] args) {
      if (args.Length == 1 && args[0] == "--self-test") return RtcAudio.CodecSelfTest();
      // Exit code 2 means there were fewer than five arguments or the fifth was not an integer.
      if (args.Length < 5 || !int.TryParse(args[4], out int seconds)) {
        Console.Error.WriteLine("usage: PriroFen <server> <device id> <token> <session> <seconds> [--send] [--synthetic]\n       PriroFen --self-test");
        return 2;
      }
      using var client = new Client(args[0], null) { Id = args[1], Token = args[2] };
      // Multiplying by 1000L widens to long first, so a count such as 3,000,000 seconds cannot
      // overflow int; this one deadline bounds both RtcAudio and the print loop.
      long expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + seconds * 1000L;
      // Contains scans every argument, so the two flags are found in any position.
      var audio = new RtcAudio(client, args[3], expires, args.Contains("--send"), args.Contains("--synthetic"));
      audio.Start();
      while (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < expires) {
        Thread.Sleep(1000);
        Console.WriteLine($"Session={audio.Session} MicrophoneEnabled={audio.MicrophoneEnabled} Sending={audio.Sending} Receiving={audio.Receiving} SentPackets={audio.SentPackets} ReceivedPackets={audio.ReceivedPackets} LastError={audio.LastError}");
      }
      // The loops post their closing calls once disposed; a moment lets them reach the server.
      audio.Dispose(); Thread.Sleep(1000);
      return 0;
    }
  }
}
