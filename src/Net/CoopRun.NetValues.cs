/*
 * Defines the snapshot structs a co-op run replicates for several creatures and the plane, along
 * with helper types nested in the CoopRun partial class. Each struct writes and reads its fields
 * through one Netcode NetworkSerialize method. Each also implements IEquatable, comparing floats
 * with Mathf.Approximately and positions with Unity's Vector3 ==, which is itself tolerance-based,
 * so tiny float drift does not count as a change. The nested types cover forwarding a catch-escape
 * result as an RPC, records for drops and trades, and byte enums for player requests and cheats.
 */
namespace Husk.Net {
using System.Collections.Generic;
using Husk.Items;
using Husk.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public struct WillieNet : INetworkSerializable, System.IEquatable<WillieNet> {
    public bool active;
    public byte whistleSpot;
    public bool whistleTaken;
    public Vector3 position;
    public float yaw;
    public byte state;
    public byte gag;
    public float speed;
    public byte wakes, boats, hops, laughs;
    /// <summary>
    /// The same method both reads and writes, so the call order here is the wire layout.
    /// Reordering, adding or removing a call changes it, and every peer must run the same layout or
    /// later fields will decode wrongly.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
        s.SerializeValue(ref active); s.SerializeValue(ref whistleSpot);
        s.SerializeValue(ref whistleTaken); s.SerializeValue(ref position);
        s.SerializeValue(ref yaw); s.SerializeValue(ref state); s.SerializeValue(ref gag);
        s.SerializeValue(ref speed);
        s.SerializeValue(ref wakes); s.SerializeValue(ref boats); s.SerializeValue(ref hops); s.SerializeValue(ref laughs);
    }
    /// <summary>
    /// Floats use Mathf.Approximately while bytes and bools must match exactly, so a change in any
    /// counter still counts as a difference even when nothing moved.
    /// </summary>
    public bool Equals(WillieNet o) {
        return active == o.active && whistleSpot == o.whistleSpot && whistleTaken == o.whistleTaken
            && position == o.position && Mathf.Approximately(yaw, o.yaw) && state == o.state
            && gag == o.gag && Mathf.Approximately(speed, o.speed)
            && wakes == o.wakes && boats == o.boats && hops == o.hops && laughs == o.laughs;
    }
}

public struct DogNet : INetworkSerializable, System.IEquatable<DogNet> {
    public bool active;
    public Vector3 position;
    public float yaw;
    public byte state;
    public float speed;
    public bool willCharge;
    /// <summary>
    /// Writes the fields in declaration order, six values in all.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
        s.SerializeValue(ref active); s.SerializeValue(ref position); s.SerializeValue(ref yaw);
        s.SerializeValue(ref state); s.SerializeValue(ref speed); s.SerializeValue(ref willCharge);
    }
    public bool Equals(DogNet o) {
        return active == o.active && position == o.position && Mathf.Approximately(yaw, o.yaw)
            && state == o.state && Mathf.Approximately(speed, o.speed) && willCharge == o.willCharge;
    }
}

public struct MimicNet : INetworkSerializable, System.IEquatable<MimicNet> {
    public bool active;
    public Vector3 position;
    public float yaw;
    public float speed;
    public byte pose;
    public bool hunting;
    public ulong skinOf;
    public int lookCharacter;
    public ulong lookOf;
    public byte strikes;
    public byte copies;
    public byte reveals;
    public byte trueReveals;
    public bool crouch;
    public bool lit;
    public byte heldKind;
    public int heldSub;
    public float pitch;
    public byte screeches, hops;
    /// <summary>
    /// Note that pitch is written before heldKind and heldSub, which differs from the declaration
    /// order. Any new field must go in the same place in both this order and Equals.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
        s.SerializeValue(ref active); s.SerializeValue(ref position); s.SerializeValue(ref yaw);
        s.SerializeValue(ref speed);
        s.SerializeValue(ref pose); s.SerializeValue(ref hunting); s.SerializeValue(ref skinOf);
        s.SerializeValue(ref lookCharacter); s.SerializeValue(ref lookOf);
        s.SerializeValue(ref strikes); s.SerializeValue(ref copies);
        s.SerializeValue(ref reveals); s.SerializeValue(ref trueReveals);
        s.SerializeValue(ref crouch); s.SerializeValue(ref lit);
        s.SerializeValue(ref pitch); s.SerializeValue(ref heldKind); s.SerializeValue(ref heldSub);
        s.SerializeValue(ref screeches); s.SerializeValue(ref hops);
    }
    public bool Equals(MimicNet o) {
        return active == o.active && position == o.position && Mathf.Approximately(yaw, o.yaw)
            && Mathf.Approximately(speed, o.speed) && pose == o.pose && hunting == o.hunting
            && skinOf == o.skinOf && lookCharacter == o.lookCharacter && lookOf == o.lookOf
            && strikes == o.strikes && copies == o.copies && reveals == o.reveals && trueReveals == o.trueReveals
            && crouch == o.crouch && lit == o.lit
            && Mathf.Approximately(pitch, o.pitch) && heldKind == o.heldKind && heldSub == o.heldSub
            && screeches == o.screeches && hops == o.hops;
    }
}

public struct PlaneNet : INetworkSerializable, System.IEquatable<PlaneNet> {
    public int partsMask, takenMask;
    public byte seats;
    public bool repaired;
    public ulong repairer;
    public float held;
    /// <summary>
    /// There are four fixed slots rather than a list, so the struct has a fixed size. Only the
    /// first aboardCount slots are meaningful.
    /// </summary>
    public ulong aboard0, aboard1, aboard2, aboard3;
    public byte aboardCount;
    public bool keysAboard;
    public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
        s.SerializeValue(ref partsMask); s.SerializeValue(ref takenMask); s.SerializeValue(ref seats);
        s.SerializeValue(ref repaired); s.SerializeValue(ref repairer); s.SerializeValue(ref held);
        s.SerializeValue(ref aboard0); s.SerializeValue(ref aboard1);
        s.SerializeValue(ref aboard2); s.SerializeValue(ref aboard3);
        s.SerializeValue(ref aboardCount); s.SerializeValue(ref keysAboard);
    }
    public bool Equals(PlaneNet o) {
        return partsMask == o.partsMask && takenMask == o.takenMask && seats == o.seats
            && repaired == o.repaired && repairer == o.repairer && Mathf.Approximately(held, o.held)
            && aboard0 == o.aboard0 && aboard1 == o.aboard1 && aboard2 == o.aboard2 && aboard3 == o.aboard3
            && aboardCount == o.aboardCount && keysAboard == o.keysAboard;
    }
    /// <summary>
    /// Builds a new list from the slots each time it is called. For example, with aboardCount 2 it
    /// returns aboard0 and aboard1. With 0 it returns an empty list. With any value above 4 it
    /// stops at the array length and returns all four slots.
    /// </summary>
    public List<ulong> Aboard() {
        var list = new List<ulong>();
        ulong[] all = { aboard0, aboard1, aboard2, aboard3 };
        for (int i = 0; i < aboardCount && i < all.Length; i++) list.Add(all[i]);
        return list;
    }
}

public struct RiverNet : INetworkSerializable, System.IEquatable<RiverNet> {
    public bool active;
    public Vector3 position;
    public float yaw;
    public byte state;
    public float speed;
    public bool hunting;
    public byte climbs, strikes, flinches;
    /// <summary>
    /// Writes its nine fields in declaration order. The three byte counters come last.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
        s.SerializeValue(ref active); s.SerializeValue(ref position); s.SerializeValue(ref yaw);
        s.SerializeValue(ref state); s.SerializeValue(ref speed);
        s.SerializeValue(ref hunting);
        s.SerializeValue(ref climbs); s.SerializeValue(ref strikes); s.SerializeValue(ref flinches);
    }
    public bool Equals(RiverNet o) {
        return active == o.active && position == o.position && Mathf.Approximately(yaw, o.yaw)
            && state == o.state && Mathf.Approximately(speed, o.speed)
            && hunting == o.hunting && climbs == o.climbs && strikes == o.strikes && flinches == o.flinches;
    }
}

public partial class CoopRun : NetworkBehaviour {
    /// <summary>
    /// Adapts the ICatcher callback to the run. When an escape attempt ends, it maps the escaped
    /// flag to CatchAnswer.Escaped or CatchAnswer.Failed and sends that through CatchAnswerRpc.
    /// </summary>
    class CatchReply : ICatcher {
        readonly CoopRun run;
        public CatchReply(CoopRun run) { this.run = run; }
        public void OnEscapeEnded(CatchEscape player, bool escaped) {
            // The answer is sent only while the run exists and is spawned, because an RPC needs a
            // spawned network object. Otherwise the outcome is dropped silently.
            if (run != null && run.IsSpawned)
                run.CatchAnswerRpc(escaped ? CatchAnswer.Escaped : CatchAnswer.Failed);
        }
    }

    class Drop {
        public BagThing thing;
        public Vector3 position;
        public float yaw;
    }

    class TradeInvite {
        public ulong from;
        public ulong to;
        public float at;
    }

    /// <summary>
    /// Holds one trade between the two clients a and b. Each side has its own accept flag and its
    /// own parallel lists of slot indices and items, and revision is an int kept alongside them.
    /// </summary>
    class TradeDeal {
        public ulong a, b;
        public bool acceptA, acceptB;
        public int revision;
        public List<int> slotsA = new List<int>();
        public List<int> slotsB = new List<int>();
        public List<BagThing> thingsA = new List<BagThing>();
        public List<BagThing> thingsB = new List<BagThing>();
    }

    /// <summary>
    /// The explicit values start at 1, so a zero byte does not match any named request.
    /// </summary>
    enum Ask : byte {
        Board = 1, GetOut = 2, Trade = 3, OpenOrShut = 4, Table = 5
    }

    /// <summary>
    /// No values are given explicitly, so they run 0 to 11 in declaration order (TakeItem is 0,
    /// WillieWake is 11). Inserting or reordering a member shifts the byte sent for every member
    /// after it.
    /// </summary>
    public enum Cheat : byte {
        TakeItem, GodOn, GodOff, FigureAway, FigureBack, CornStop, CornGo, BagNoEnd, BagNormal, ReviveMe,
        PlaneThingsToMe, WillieWake
    }
}
}
