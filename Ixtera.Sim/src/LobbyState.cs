/*
 * Holds the data behind a lobby view (rooms, friends, friend requests and the party) and moves it
 * over a binary stream. Write emits a timestamp, a count-prefixed room list, then three
 * count-prefixed person lists, with PartyLeader placed between the requests and the party. Read
 * builds a fresh state by consuming the same fields in the same order and types. Any field added
 * to one side must be added at the same spot on the other.
 */
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim
{
    /// <summary>
    /// Everything the entrance screen shows, serialised on demand to one caller.
    /// </summary>
    public sealed class LobbyState
    {
        /// <summary>
        /// One room entry, sent as fourteen fields. BinaryWriter puts each bool out as a single
        /// byte and the two times as 64-bit values.
        /// </summary>
        public sealed class Room
        {
            public int Id, OwnerUid, Seated, Online, Seats;
            public byte Mode;
            public string Name, Owner;
            public bool Open, CanEnter, Mine, Watching;   // `Mine`: your own seat is in this one
            public long StartUnixMs, EndUnixMs;
        }

        public sealed class Person
        {
            /// <summary>
            /// Room starts at -1 and Level at 1 only for instances built in code; Read always
            /// replaces both with the values on the wire.
            /// </summary>
            public int Uid, Room = -1, BestTier;   // highest tier owned
            public string Name, Avatar;
            public bool Online;
            public byte RoomMode;
            public int Level = 1;   // account level
        }

        public long NowUnixMs;
        public int PartyLeader;
        public readonly List<Room> Rooms = new List<Room>();
        public readonly List<Person> Friends = new List<Person>();
        public readonly List<Person> Requests = new List<Person>();
        public readonly List<Person> Party = new List<Person>();

        public void Write(BinaryWriter w)
        {
            w.Write(NowUnixMs);
            w.Write(Rooms.Count);
            foreach (var r in Rooms)
            {
                // A null Name or Owner is sent as an empty string, so a room that is read back
                // never has null text.
                w.Write(r.Id); w.Write(r.Mode); w.Write(r.Name ?? ""); w.Write(r.Owner ?? "");
                w.Write(r.OwnerUid); w.Write(r.Open); w.Write(r.Seated); w.Write(r.Online);
                w.Write(r.Seats); w.Write(r.StartUnixMs); w.Write(r.EndUnixMs);
                w.Write(r.CanEnter); w.Write(r.Mine); w.Write(r.Watching);
            }
            // PartyLeader goes after Requests and before Party, and Read depends on that position.
            People(w, Friends);
            People(w, Requests);
            w.Write(PartyLeader);
            People(w, Party);
        }

        /// <summary>
        /// Writes a count and then eight fields per person, which ReadPeople mirrors field for
        /// field.
        /// </summary>
        static void People(BinaryWriter w, List<Person> list)
        {
            w.Write(list.Count);
            foreach (var p in list)
            {
                w.Write(p.Uid); w.Write(p.Name ?? ""); w.Write(p.Online); w.Write(p.Room);
                w.Write(p.RoomMode); w.Write(p.Avatar ?? ""); w.Write(p.BestTier); w.Write(p.Level);
            }
        }

        public static LobbyState Read(BinaryReader r)
        {
            // Worked size: a state with no rooms and empty lists takes 28 bytes, which is 8 for
            // the time, 4 for each of the four counts and 4 for PartyLeader.
            var s = new LobbyState { NowUnixMs = r.ReadInt64() };
            int rooms = r.ReadInt32();
            for (int i = 0; i < rooms; i++)
                s.Rooms.Add(new Room
                {
                    Id = r.ReadInt32(), Mode = r.ReadByte(), Name = r.ReadString(), Owner = r.ReadString(),
                    OwnerUid = r.ReadInt32(), Open = r.ReadBoolean(), Seated = r.ReadInt32(),
                    Online = r.ReadInt32(), Seats = r.ReadInt32(), StartUnixMs = r.ReadInt64(),
                    EndUnixMs = r.ReadInt64(), CanEnter = r.ReadBoolean(), Mine = r.ReadBoolean(), Watching = r.ReadBoolean(),
                });
            ReadPeople(r, s.Friends);
            ReadPeople(r, s.Requests);
            s.PartyLeader = r.ReadInt32();
            ReadPeople(r, s.Party);
            return s;
        }

        static void ReadPeople(BinaryReader r, List<Person> list)
        {
            // A zero or negative count adds nobody and reads nothing more for this list.
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
                list.Add(new Person
                {
                    Uid = r.ReadInt32(), Name = r.ReadString(), Online = r.ReadBoolean(),
                    Room = r.ReadInt32(), RoomMode = r.ReadByte(), Avatar = r.ReadString(),
                    BestTier = r.ReadInt32(), Level = r.ReadInt32(),
                });
        }
    }
}
