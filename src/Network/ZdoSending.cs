/*
 * Replaces parts of ZDOMan's update sending through three Harmony patches, each loaded only when
 * the module is active and its own setting is on. AdaptiveScheduler takes over SendZDOToPeers2,
 * turning frame time into a bounded number of single SendZDOs passes shared round-robin over the
 * peers. BatchBudget makes both queue limits in SendZDOs read a configured size, so every pass the
 * scheduler issues uses it. LiveInterest, through ReplaceCall, makes CreateSyncList centre
 * interest on PeerPosition.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JalneTix.Network
{
    internal static class ZdoSending
    {
        /// <summary>
        /// Interest centres on the peer's character object only while that object exists and the
        /// peer owns it.
        /// </summary>
        internal static Vector3 PeerPosition(ZNetPeer peer, ZDOMan man)
        {
            var actor = man.GetZDO(peer.m_characterID);
            // Stale or mismatched character IDs follow the exact vanilla fallback.
            return actor is null || actor.GetOwner() != peer.m_uid ? peer.GetRefPos() : actor.GetPosition();
        }

        /// <summary>
        /// Turns the single call to original into a static call to replacement, so a call target
        /// already on the stack becomes the first argument. An optional load opcode is inserted
        /// before the call as the last argument and takes over the call's labels, so branches into
        /// the call still push it. Zero or several matches change nothing and return false.
        /// </summary>
        internal static bool ReplaceCall(List<CodeInstruction> code, MethodInfo original, MethodInfo replacement, string feature, OpCode? load = null)
        {
            var index = code.FindIndex(instruction => instruction.Calls(original));
            if (index < 0 || code.FindLastIndex(instruction => instruction.Calls(original)) != index)
            {
                NetworkModule.Log.LogWarning("Patch skipped for " + feature + ": expected one call to " + original.Name + ".");
                return false;
            }
            var instruction = code[index];
            if (load is { } value)
            {
                var argument = new CodeInstruction(value);
                argument.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                code.Insert(index, argument);
            }
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacement;
            return true;
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOToPeers2))]
        private static class AdaptiveScheduler
        {
            private static Func<ZDOMan, ZDOMan.ZDOPeer, bool, bool> sendPass;

            private static bool Prepare() => NetworkModule.Active && NetworkModule.Scheduler.Value;

            private static bool Prefix(ZDOMan __instance, float dt, List<ZDOMan.ZDOPeer> ___m_peers)
            {
                int count = ___m_peers.Count;
                // Returning false here and below always skips the vanilla method.
                if (count == 0) return false;

                var schedule = Schedules.GetValue(__instance, _ => new Schedule());

                // Several calls in one frame consume one real-time window exactly once.
                int frame = Time.frameCount;
                if (schedule.LastFrame == frame) return false;
                schedule.LastFrame = frame;

                // 1.5 passes/s/peer up to 10 peers; then 0.1 less per extra peer to the 1/s floor.
                double rate = 1.5 - Math.Min(5, Math.Max(0, count - 10)) * 0.1;
                // Credit keeps the fraction of a pass from earlier frames: with dt 0.02, 4 peers,
                // rate 1.5 and Interval 0.05, due is 0.02 x 4 x 1.5 / 0.05 = 2.4, so 2 passes run
                // now and 0.4 carries over.
                double due = schedule.Credit + dt * count * rate / NetworkModule.Interval.Value;
                int passes = (int)due;
                schedule.Credit = due - passes;

                // Round-robin keeps every peer eventually served.
                int maximum = NetworkModule.MaxPeers.Value;
                // Passes above the cap are dropped, not kept as credit; MaxPeers 0 sets no cap
                // below the peer count, so no peer gets two passes in one frame.
                int visits = Math.Min(passes, maximum == 0 ? count : Math.Min(count, maximum));
                if (visits == 0) return false;

                if (sendPass == null) sendPass = AccessTools.MethodDelegate<Func<ZDOMan, ZDOMan.ZDOPeer, bool, bool>>(
                    AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.SendZDOs)));

                // Replace native multipasses with bounded peer passes.
                int next = schedule.Next < count ? schedule.Next : 0;
                for (int pass = 0; pass < visits; pass++)
                {
                    sendPass(__instance, ___m_peers[next], false);
                    if (++next == count) next = 0;
                }
                schedule.Next = next;
                return false;
            }

            private static readonly ConditionalWeakTable<ZDOMan, Schedule> Schedules = new();

            private sealed class Schedule
            {
                /// <summary>
                /// LastFrame starts at -1 so even frame 0 runs.
                /// </summary>
                internal int Next, LastFrame = -1;
                internal double Credit;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
        private static class BatchBudget
        {
            private static bool Prepare() => NetworkModule.Active && NetworkModule.LargerBatches.Value;

            private static int Budget() => NetworkModule.BatchSize.Value;

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = new List<CodeInstruction>(instructions);
                // Exact count proves both vanilla budget checks are still present.
                if (code.FindAll(instruction => instruction.LoadsConstant(10240)).Count != 2)
                {
                    NetworkModule.Log.LogWarning("ZDO batch override skipped: vanilla queue budget instructions were not found.");
                    // Any other count returns the body unchanged, keeping the vanilla limit.
                    return code;
                }
                // Budget takes nothing and returns an int, so the call leaves the stack just as
                // the constant load did.
                var budget = AccessTools.Method(typeof(BatchBudget), nameof(Budget));
                foreach (var instruction in code)
                {
                    if (!instruction.LoadsConstant(10240)) continue;
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = budget;
                }
                return code;
            }
        }

        // Interest follows the peer's own character instead of its reported reference position.
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
        private static class LiveInterest
        {
            private static bool Prepare() => NetworkModule.Active && NetworkModule.LiveInterest.Value;

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var code = new List<CodeInstruction>(instructions);
                // Ldarg_0 pushes the ZDOMan after the peer, matching PeerPosition's parameters; if
                // ReplaceCall finds no single match, the method is left as is.
                ReplaceCall(code,
                    AccessTools.Method(typeof(ZNetPeer), nameof(ZNetPeer.GetRefPos)),
                    AccessTools.Method(typeof(ZdoSending), nameof(PeerPosition)),
                    "live character interest", OpCodes.Ldarg_0);
                return code;
            }
        }
    }
}
