/*
 * Parses a copy of a routed chat RPC's parameters into position, channel type, sender and text. It
 * returns null for channels other than say and shout, and it throws if bytes remain after the
 * text.
 */
using UnityEngine;

namespace ValheimLogExporter
{
    internal sealed class ChatPacket
    {
        internal Vector3 position;
        internal int type;
        internal UserInfo user;
        internal string text;

        internal static bool RecordedType(int type)
        {
            return type == (int)Talker.Type.Normal || type == (int)Talker.Type.Shout;
        }

        internal static ChatPacket Read(bool positioned, ZPackage original)
        {
            // Reads through a new package, so the caller's package keeps its own read position.
            var package = new ZPackage(original.GetArray());
            var value = new ChatPacket
            {
                position = positioned ? package.ReadVector3() : Vector3.zero,
                type = package.ReadInt()
            };
            if (!RecordedType(value.type)) return null;
            value.user = new UserInfo();
            value.user.Deserialize(ref package);
            value.text = package.ReadString();
            if (package.GetPos() != package.Size()) throw new System.IO.IOException("Unexpected chat packet tail.");
            return value;
        }
    }
}
