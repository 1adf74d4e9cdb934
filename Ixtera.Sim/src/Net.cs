/*
 * Builds and unpacks the byte messages the program exchanges, each of which starts with one type
 * byte. Message writes that byte and then lets a callback append the body, and FrameMessage uses
 * it for a tick and its command list. Clean filters text before it is shown, and Gzip and Gunzip
 * are inverse wrappers around GZipStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Ixtera.Sim
{
    /// <summary>
    /// Wire format: message type ids and helpers. Little-endian, strings as BinaryWriter writes them.
    /// </summary>
    public static class Net
    {
        public const int Version = 43;

        /// <summary>
        /// Type ids are split into the ranges 1 to 33 and 101 to 122. Each value appears once,
        /// because the leading byte alone decides how a message is read.
        /// </summary>
        public const byte Hello = 1, Login = 2, Do = 3, Resync = 4;
        public const byte Enter = 5, Leave = 6, Create = 7, LobbyAsk = 8;
        public const byte FriendFind = 9, FriendAsk = 10, FriendAnswer = 11, FriendRemove = 12;
        public const byte Chat = 13, PartyInvite = 14, PartyAnswer = 15, PartyLeave = 16;
        public const byte ProfileAsk = 17, ProfileSet = 18, ChoiceClaim = 19, PortraitRepair = 20, PortraitExchange = 21, PortraitReroll = 22, MusterDraw = 23, Trade = 24, Buy = 25, WalletAsk = 26, ExclusiveRepair = 27, Watch = 29, SkinSave = 28;
        public const byte Restart = 30, LeaderboardAsk = 31, ChapterDone = 32, FormationSave = 33;

        public const byte Welcome = 101, Refused = 102, Snapshot = 103, Frame = 104, HashCheck = 105;
        public const byte Joined = 106, Notice = 107, Lobby = 108, Entered = 109;
        public const byte FriendFound = 110, ChatLine = 111, PartyInvited = 112;
        public const byte RoomClosed = 113, Left = 114, ProfileInfo = 115, MatchOver = 116, MusterDrawn = 117, Wallet = 118, Bought = 119, SkinsOf = 120;
        public const byte Formations = 122;
        public const byte Leaderboard = 121;

        /// <summary>No peer-supplied text onto anyone else's screen: control and angle brackets stripped, capped.</summary>
        public static string Clean(string text, int max)
        {
            var s = new System.Text.StringBuilder();
            // Drops control characters and angle brackets, trims, then cuts to max characters; for
            // example " <b>hi</b> " becomes "bhi/b".
            foreach (char c in text ?? "") if (!char.IsControl(c) && c != '<' && c != '>') s.Append(c);
            string t = s.ToString().Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }

        public static byte[] Message(byte type, Action<BinaryWriter> body = null)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(type);
                // With no body the message is the lone type byte.
                body?.Invoke(w);
                return ms.ToArray();
            }
        }

        public static byte[] FrameMessage(int tick, List<Command> commands)
        {
            return Message(Frame, w =>
            {
                // The body after the type byte is the tick, the command count, then each command
                // as Command.Write emits it. A reader needs the count to know how many commands to
                // parse.
                w.Write(tick);
                w.Write(commands.Count);
                foreach (var c in commands) c.Write(w);
            });
        }

        public static byte[] Gzip(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // The gzip stream is closed before ToArray so that its final block and trailer
                // reach the memory stream; reading earlier would return truncated data.
                using (var gz = new GZipStream(ms, CompressionLevel.Fastest))
                    gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        public static byte[] Gunzip(byte[] data)
        {
            using (var src = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                src.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
