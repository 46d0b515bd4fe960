/*
 * The chat part of Capture: Chat.txt is written from the staged local chat journals and the
 * server's, for this export's session and world.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ValheimLogExporter {
  internal sealed partial class Capture {
    /// <summary>
    /// Returns the transcript's file name, or null when there is no chat; transcript problems go to
    /// Issues.
    /// </summary>
    private string WriteChat(JObject serverSession, Func<bool> cancel) {
      long world = ChatTranscript.Number(JObject.FromObject(Manifest["session"])["worldUid"]);
      var name = ChatTranscript.Write(Staging, receipts.Concat(serverReceipts), sessionId, world,
        serverSession, cancel, Issues.Add, out bool earlier);
      IncludesEarlierChat = earlier;
      return name;
    }
  }
}
