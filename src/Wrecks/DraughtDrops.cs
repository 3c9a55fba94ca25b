/*
 * A Harmony postfix on CharacterDrop.GenerateDropList appends at most one draught to the drop list
 * it returns. The patch is applied only when WreckModule.Supported is true. On an owned sea folk
 * death it marks the CharacterDrop as rolled and tests the configured percentage. On success it
 * walks the weighted table to choose one prefab. Bind has to run, through WreckModule.Bind, before
 * the first death so that chance is set.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Wrecks;

/// Each sea folk death is a draught roll: <c>Draught chance</c> percent to drop
/// exactly one galleon draught, picked by weight and added to the drop list.
///
/// Only the owner of the dying creature rolls, and each <c>CharacterDrop</c> rolls once.
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class DraughtDrops
{
    /// <summary>
    /// Weights are relative and sum to 140. A weight-12 entry drops 12/140, about 8.6% of the time
    /// a draught drops, and a weight-4 entry 4/140, about 2.9%.
    /// </summary>
    private static readonly (string Name, int Weight)[] Draughts =
    {
        ("DraughtShipHull_DO", 9),
        ("DraughtShipSail_DO", 4),
        ("DraughtShipCannon_DO", 4),
        ("DraughtShipNest_DO", 9),
        ("DraughtShipLantern_DO", 9),
        ("DraughtShipBrazier_DO", 9),
        ("DraughtShipBell_DO", 12),
        ("DraughtShipBarrel_DO", 9),
        ("DraughtShipAnvil_DO", 9),
        ("DraughtShipCartography_DO", 9),
        ("DraughtShipAnchor_DO", 9),
        ("DraughtShipSeating_DO", 12),
        ("DraughtShipQuarters_DO", 9),
        ("DraughtShipBoarding_DO", 10),
        ("DraughtShipMist_DO", 8),
        ("DraughtShipRepair_DO", 9),
    };
    private static readonly int TotalWeight;
    /// <summary>
    /// Keys are compared by instance and are not kept alive by the table, so destroyed creatures'
    /// entries go with them. Only the presence of a key matters, so every entry shares one
    /// placeholder value.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterDrop, object> Rolled = new();
    private static readonly object RolledMarker = new();
    private static ConfigEntry<float> chance = null!;

    static DraughtDrops()
    {
        foreach (var draught in Draughts)
        {
            TotalWeight += draught.Weight;
        }
    }

    internal static void Bind(ConfigFile config) => chance = WreckModule.BindAdmin(
        config,
        "Wrecks - Draught drops",
        "Draught chance",
        20f,
        "Percent chance for a sea folk death to drop one galleon draught.",
        new AcceptableValueRange<float>(0f, 100f));

    /// <summary>
    /// Harmony calls Prepare before patching. A false result skips this patch entirely.
    /// </summary>
    private static bool Prepare() => WreckModule.Supported;

    private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        // A chance of 0 returns before marking, so nothing is recorded. Non-owners return early
        // too, so only the owning client can add the draught.
        var roll = chance.Value;
        if (roll <= 0f
            || !__instance.TryGetComponent(out ZNetView netView)
            || !netView.IsOwner()
            || !WreckModule.IsSeaFolk(netView.GetZDO().GetPrefab())
            || Rolled.TryGetValue(__instance, out _))
        {
            return;
        }
        // The mark is set before the chance test. A failed roll therefore also uses up the one
        // roll, and a repeated GenerateDropList call on the same instance adds nothing.
        Rolled.Add(__instance, RolledMarker);

        // A chance of 100 skips the test. At 20, a Random.value of 0.25 gives 25 ≥ 20, so no drop.
        // A value of 0.1 gives 10, so a draught drops.
        if (roll < 100f && Random.value * 100f >= roll)
        {
            return;
        }

        // The integer Random.Range excludes its upper bound, so pick runs from 0 to 139. Worked
        // example with pick 15: hull leaves 6, sail leaves 2, cannon leaves −2, so cannon is
        // chosen.
        var pick = Random.Range(0, TotalWeight);
        foreach (var draught in Draughts)
        {
            pick -= draught.Weight;
            if (pick >= 0)
            {
                continue;
            }

            // If the prefab is not registered, nothing is added. The break still ends the loop, so
            // a failed lookup never falls through to another draught.
            var prefab = ZNetScene.instance.GetPrefab(draught.Name);
            if (prefab)
            {
                __result.Add(new(prefab, 1));
            }
            break;
        }
    }
}
