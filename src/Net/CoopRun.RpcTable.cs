/*
 * Registers CoopRun's remote procedure calls with Unity Netcode and supplies the static handlers
 * that turn an incoming message back into a method call. __initializeRpcs maps each numeric id to
 * a handler, a name and who may invoke it, and then lets the base class register its own. When a
 * message arrives, its handler returns early unless a network manager exists and is listening.
 * Otherwise it reads the arguments from the buffer in the order the sender wrote them, switches
 * the behaviour's execution stage to Execute around the call into CoopRun, and sets it back to
 * Send afterwards. Handlers that pass rpcParams.Ext give the called method that call's receive
 * parameters, such as the sender's client id.
 */
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Husk;



namespace Husk.Net
{
    public partial class CoopRun : NetworkBehaviour
    {
        /// <summary>
        /// Each id is the key that incoming messages are matched against, so an id has to agree
        /// with the one the sending side uses. Changing one here alone leaves that RPC without a
        /// matching handler. The permission decides which peers may invoke the call: Everyone
        /// accepts it from any peer, and Server accepts it only from the server.
        /// </summary>
        protected override void __initializeRpcs()
        {
            // Several names form request and reply pairs. A call anyone may send is answered by a
            // call only the server may send, as with YukiLeadRpc and YukiLeadingRpc, PetDogRpc and
            // DogPettedRpc, TakeRpc and TakenRpc, and DoorRpc and DoorSwungRpc.
            __registerRpc(2263172114u, __rpc_handler_2263172114, "YukiLeadRpc", RpcInvokePermission.Everyone);
            __registerRpc(208913365u, __rpc_handler_208913365, "YukiLeadingRpc", RpcInvokePermission.Server);
            __registerRpc(1751632164u, __rpc_handler_1751632164, "PetDogRpc", RpcInvokePermission.Everyone);
            __registerRpc(935484686u, __rpc_handler_935484686, "DogPettedRpc", RpcInvokePermission.Server);
            __registerRpc(907458166u, __rpc_handler_907458166, "TakeRpc", RpcInvokePermission.Everyone);
            __registerRpc(2576970436u, __rpc_handler_2576970436, "DoorRpc", RpcInvokePermission.Everyone);
            __registerRpc(2500723407u, __rpc_handler_2500723407, "HelpRpc", RpcInvokePermission.Everyone);
            __registerRpc(3845071722u, __rpc_handler_3845071722, "CarriedBackRpc", RpcInvokePermission.Server);
            __registerRpc(2942078384u, __rpc_handler_2942078384, "CatchUpRpc", RpcInvokePermission.Server);
            __registerRpc(1983050731u, __rpc_handler_1983050731, "QuittingRpc", RpcInvokePermission.Everyone);
            __registerRpc(395390913u, __rpc_handler_395390913, "TakenRpc", RpcInvokePermission.Server);
            __registerRpc(2750391677u, __rpc_handler_2750391677, "DoorSwungRpc", RpcInvokePermission.Server);
            __registerRpc(2897910873u, __rpc_handler_2897910873, "RadioPickUpRpc", RpcInvokePermission.Everyone);
            __registerRpc(1920843853u, __rpc_handler_1920843853, "RadioPlaceRpc", RpcInvokePermission.Everyone);
            __registerRpc(2017722001u, __rpc_handler_2017722001, "RadioSongRpc", RpcInvokePermission.Everyone);
            __registerRpc(144175022u, __rpc_handler_144175022, "CheatRpc", RpcInvokePermission.Everyone);
            __registerRpc(3577683330u, __rpc_handler_3577683330, "ScareSlamRpc", RpcInvokePermission.Everyone);
            __registerRpc(2963228010u, __rpc_handler_2963228010, "FigureSoundRpc", RpcInvokePermission.Server);
            __registerRpc(4259732254u, __rpc_handler_4259732254, "FigureStrikeRpc", RpcInvokePermission.Server);
            __registerRpc(1287385623u, __rpc_handler_1287385623, "DistantGunfireRpc", RpcInvokePermission.Server);
            __registerRpc(1535000713u, __rpc_handler_1535000713, "LetGoRpc", RpcInvokePermission.Server);
            __registerRpc(1347141275u, __rpc_handler_1347141275, "CatchRpc", RpcInvokePermission.Server);
            __registerRpc(1768332468u, __rpc_handler_1768332468, "CatchAnswerRpc", RpcInvokePermission.Everyone);
            __registerRpc(4179548771u, __rpc_handler_4179548771, "GrowthRpc", RpcInvokePermission.Server);
            __registerRpc(877689245u, __rpc_handler_877689245, "DropRpc", RpcInvokePermission.Everyone);
            __registerRpc(911572300u, __rpc_handler_911572300, "MoveRpc", RpcInvokePermission.Everyone);
            __registerRpc(2360499539u, __rpc_handler_2360499539, "CombineRpc", RpcInvokePermission.Everyone);
            __registerRpc(2085122208u, __rpc_handler_2085122208, "SplitRpc", RpcInvokePermission.Everyone);
            __registerRpc(2068434637u, __rpc_handler_2068434637, "UsedRpc", RpcInvokePermission.Everyone);
            __registerRpc(1937497481u, __rpc_handler_1937497481, "LoadRpc", RpcInvokePermission.Everyone);
            __registerRpc(686839025u, __rpc_handler_686839025, "ChargeRpc", RpcInvokePermission.Everyone);
            __registerRpc(1950875530u, __rpc_handler_1950875530, "BagSyncRpc", RpcInvokePermission.Server);
            __registerRpc(712444870u, __rpc_handler_712444870, "BagFullRpc", RpcInvokePermission.Server);
            __registerRpc(1481858270u, __rpc_handler_1481858270, "UsedDoneRpc", RpcInvokePermission.Server);
            __registerRpc(2420473153u, __rpc_handler_2420473153, "DroppedRpc", RpcInvokePermission.Server);
            __registerRpc(2312276507u, __rpc_handler_2312276507, "ThingTakenRpc", RpcInvokePermission.Server);
            __registerRpc(3889790896u, __rpc_handler_3889790896, "BagCatchUpRpc", RpcInvokePermission.Server);
            __registerRpc(3140945770u, __rpc_handler_3140945770, "DogSanityRpc", RpcInvokePermission.Server);
            __registerRpc(2728876550u, __rpc_handler_2728876550, "FallRpc", RpcInvokePermission.Everyone);
            __registerRpc(2828854391u, __rpc_handler_2828854391, "LoganWarnRpc", RpcInvokePermission.Server);
            __registerRpc(1287125413u, __rpc_handler_1287125413, "LoganCuredRpc", RpcInvokePermission.Server);
            __registerRpc(2102816697u, __rpc_handler_2102816697, "MimicLetGoRpc", RpcInvokePermission.Server);
            __registerRpc(3286839816u, __rpc_handler_3286839816, "FitRpc", RpcInvokePermission.Everyone);
            __registerRpc(3233727783u, __rpc_handler_3233727783, "RepairRpc", RpcInvokePermission.Everyone);
            __registerRpc(1285572441u, __rpc_handler_1285572441, "BoardRpc", RpcInvokePermission.Everyone);
            __registerRpc(1504271372u, __rpc_handler_1504271372, "LeaveNowRpc", RpcInvokePermission.Everyone);
            __registerRpc(3693378907u, __rpc_handler_3693378907, "GetOutRpc", RpcInvokePermission.Everyone);
            __registerRpc(2897818131u, __rpc_handler_2897818131, "DebugFitAllRpc", RpcInvokePermission.Everyone);
            __registerRpc(2503181597u, __rpc_handler_2503181597, "PlaneNewsRpc", RpcInvokePermission.Server);
            __registerRpc(1739752908u, __rpc_handler_1739752908, "PlaneNoticeRpc", RpcInvokePermission.Server);
            __registerRpc(1587153760u, __rpc_handler_1587153760, "PlaneNewsForRpc", RpcInvokePermission.Server);
            __registerRpc(4230397417u, __rpc_handler_4230397417, "OpenOrShutRpc", RpcInvokePermission.Everyone);
            __registerRpc(2091736529u, __rpc_handler_2091736529, "RunSummaryRpc", RpcInvokePermission.Server);
            __registerRpc(3456905370u, __rpc_handler_3456905370, "SitAtTableRpc", RpcInvokePermission.Everyone);
            __registerRpc(4286261176u, __rpc_handler_4286261176, "LeaveTableRpc", RpcInvokePermission.Everyone);
            __registerRpc(643225073u, __rpc_handler_643225073, "TableActionRpc", RpcInvokePermission.Everyone);
            __registerRpc(2013084285u, __rpc_handler_2013084285, "AskForTableRpc", RpcInvokePermission.Everyone);
            __registerRpc(3155577920u, __rpc_handler_3155577920, "TableViewRpc", RpcInvokePermission.Server);
            __registerRpc(3193372638u, __rpc_handler_3193372638, "TableViewToRpc", RpcInvokePermission.Server);
            __registerRpc(2609634119u, __rpc_handler_2609634119, "TradeAskRpc", RpcInvokePermission.Everyone);
            __registerRpc(573007437u, __rpc_handler_573007437, "TradeAcceptInviteRpc", RpcInvokePermission.Everyone);
            __registerRpc(777722202u, __rpc_handler_777722202, "TradeOfferRpc", RpcInvokePermission.Everyone);
            __registerRpc(1629214091u, __rpc_handler_1629214091, "TradeAcceptRpc", RpcInvokePermission.Everyone);
            __registerRpc(1490566746u, __rpc_handler_1490566746, "TradeCancelRpc", RpcInvokePermission.Everyone);
            __registerRpc(3836362505u, __rpc_handler_3836362505, "TradeInvitedRpc", RpcInvokePermission.Server);
            __registerRpc(1826296259u, __rpc_handler_1826296259, "TradeOpenRpc", RpcInvokePermission.Server);
            __registerRpc(1958230395u, __rpc_handler_1958230395, "TradeStateRpc", RpcInvokePermission.Server);
            __registerRpc(3708933281u, __rpc_handler_3708933281, "TradeDoneRpc", RpcInvokePermission.Server);
            __registerRpc(1838099471u, __rpc_handler_1838099471, "TradeClosedRpc", RpcInvokePermission.Server);
            __registerRpc(438487557u, __rpc_handler_438487557, "WillieTrickRpc", RpcInvokePermission.Server);
            __registerRpc(1499608507u, __rpc_handler_1499608507, "WillieEffectRpc", RpcInvokePermission.Server);
            __registerRpc(1844170009u, __rpc_handler_1844170009, "TakeWhistleRpc", RpcInvokePermission.Everyone);
            // The base registration runs after this class's entries, so the base class's RPCs are
            // added to the same table.
            base.__initializeRpcs();
        }

        private static void __rpc_handler_2263172114(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            // Every handler here starts with this guard. A message that arrives with no network
            // manager, or while it is not listening, is dropped before any bytes are read.
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // ReadValueSafe checks that enough bytes remain before it reads. A Vector3 takes 12
            // bytes, as three 4-byte floats.
            reader.ReadValueSafe(out Vector3 home);
            // While the stage is Execute, calling the RPC method runs its body locally instead of
            // serializing and sending it again. Resetting the stage to Send afterwards makes later
            // local calls send over the network once more.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).YukiLeadRpc(home, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_208913365(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // YukiLeadingRpc receives only the position and no rpcParams.Ext, so the called method
            // gets no sender details from this handler.
            reader.ReadValueSafe(out Vector3 home);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).YukiLeadingRpc(home);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1751632164(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // PetDogRpc carries no payload, so nothing is read from the buffer. The only input
            // passed on is the call's parameters, which identify who sent it.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).PetDogRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_935484686(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The id is bit-packed, so a small value takes fewer bytes than a full 8-byte ulong.
            // The bool that follows is read at fixed width, so the sender must write petterID
            // packed and then the bool, in that order.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong petterID);
            reader.ReadValueSafe(out bool byV);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DogPettedRpc(petterID, byV);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2576970436(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // index is bit-packed and from is a fixed-width Vector3. If the sender writes them in
            // a different order or encoding, from is read from the wrong bytes.
            ByteUnpacker.ReadValueBitPacked(reader, out int index);
            reader.ReadValueSafe(out Vector3 from);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DoorRpc(index, from, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2500723407(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // downedPlayer names the player being helped. The helper's own identity comes
            // separately through rpcParams.Ext, not from the payload.
            ByteUnpacker.ReadValueBitPacked(reader, out ulong downedPlayer);
            reader.ReadValueSafe(out bool holding);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).HelpRpc(downedPlayer, holding, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3845071722(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The whole payload is a single Vector4 of four floats, 16 bytes, read in one
            // fixed-width value.
            reader.ReadValueSafe(out Vector4 carried);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).CarriedBackRpc(carried, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2942078384(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The catch-up payload is nine optional arrays, each preceded by a presence flag, and
            // they must be read in exactly this order. A flag of false means no array follows and
            // the argument reaches CatchUpRpc as null. A flag of true followed by a zero-length
            // array arrives as an empty array, not null, so the method can tell "nothing sent"
            // from "sent but empty". For example, if only the doorsLocked array is present, the
            // stream holds five false flags, then true and a bool[], then three more false flags.
            reader.ReadValueSafe(out bool hasFoundItems);
            // Each array variable starts as null and is replaced only when its flag is true. That
            // is how an absent array reaches CatchUpRpc as null.
            int[] foundItems = null;
            if (hasFoundItems)
                reader.ReadValueSafe(out foundItems);
            reader.ReadValueSafe(out bool hasFuelTaken);
            int[] fuelTaken = null;
            if (hasFuelTaken)
                reader.ReadValueSafe(out fuelTaken);
            reader.ReadValueSafe(out bool hasSprayTaken);
            int[] sprayTaken = null;
            if (hasSprayTaken)
                reader.ReadValueSafe(out sprayTaken);
            reader.ReadValueSafe(out bool hasComfortsTaken);
            int[] comfortsTaken = null;
            if (hasComfortsTaken)
                reader.ReadValueSafe(out comfortsTaken);
            reader.ReadValueSafe(out bool hasDoorsOpen);
            bool[] doorsOpen = null;
            if (hasDoorsOpen)
                reader.ReadValueSafe(out doorsOpen);
            reader.ReadValueSafe(out bool hasDoorsLocked);
            bool[] doorsLocked = null;
            if (hasDoorsLocked)
                reader.ReadValueSafe(out doorsLocked);
            // openers holds Vector3 values, 12 bytes each, so an array of 4 adds 48 bytes of
            // elements after its flag.
            reader.ReadValueSafe(out bool hasOpeners);
            Vector3[] openers = null;
            if (hasOpeners)
                reader.ReadValueSafe(out openers);
            // cells is a ushort array, so each element ranges from 0 to 65535. states is a byte
            // array read right after it, with each element ranging from 0 to 255.
            reader.ReadValueSafe(out bool hasCells);
            ushort[] cells = null;
            if (hasCells)
                reader.ReadValueSafe(out cells);
            reader.ReadValueSafe(out bool hasStates);
            byte[] states = null;
            if (hasStates)
                reader.ReadValueSafe(out states);
            // All nine flags and arrays are read before the stage changes. A stream cut short
            // makes ReadValueSafe throw during reading, so CatchUpRpc does not run with a partial
            // set.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).CatchUpRpc(foundItems, fuelTaken, sprayTaken, comfortsTaken, doorsOpen, doorsLocked, openers, cells, states, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1983050731(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // QuittingRpc has no payload. The receiving method learns who is quitting only through
            // rpcParams.Ext.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).QuittingRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2750391677(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // The fields are read in the order index, open, from. This differs from DoorRpc,
            // which has no bool in the middle.
            ByteUnpacker.ReadValueBitPacked(reader, out int index);
            // open is a one-byte bool. DoorSwungRpc receives no rpcParams.Ext, so it gets the door
            // index, the open flag and the position with no sender details.
            reader.ReadValueSafe(out bool open);
            reader.ReadValueSafe(out Vector3 from);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).DoorSwungRpc(index, open, from);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2897910873(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // RadioPickUpRpc carries no payload. The sender is known only through rpcParams.Ext.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).RadioPickUpRpc(rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_1920843853(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // All three fields are fixed-width: one byte for place, 12 for position and 4 for yaw.
            // That makes the payload 17 bytes, and each field's offset depends on the ones before
            // it.
            reader.ReadValueSafe(out byte place);
            reader.ReadValueSafe(out Vector3 position);
            reader.ReadValueSafe(out float yaw);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).RadioPlaceRpc(place, position, yaw, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_2017722001(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // track is bit-packed, and the four fields after it use fixed widths. state and
            // station each carry one byte, from 0 to 255.
            ByteUnpacker.ReadValueBitPacked(reader, out int track);
            reader.ReadValueSafe(out float position);
            reader.ReadValueSafe(out byte state);
            reader.ReadValueSafe(out byte station);
            reader.ReadValueSafe(out bool recordsOn);
            // The bool recordsOn is the last field read, so it is the first value to come out
            // wrong if the sender's field list gets out of step with this handler.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).RadioSongRpc(track, position, state, station, recordsOn, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_3577683330(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // index is read as a bit-packed int and passed on unchanged. This handler does no
            // range check on it.
            ByteUnpacker.ReadValueBitPacked(reader, out int index);
            // ScareSlamRpc receives the decoded index together with rpcParams.Ext, so the called
            // method can see which peer triggered the slam.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).ScareSlamRpc(index, rpcParams.Ext);
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
        private static void __rpc_handler_4259732254(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if (networkManager is null || !networkManager.IsListening) return;
            // FigureStrikeRpc takes no arguments, so nothing is read from the buffer and no
            // rpcParams.Ext is passed. The call carries only the fact that it happened.
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Execute;
            ((CoopRun)target).FigureStrikeRpc();
            target.__rpc_exec_stage = NetworkBehaviour.__RpcExecStage.Send;
        }
    }
}
