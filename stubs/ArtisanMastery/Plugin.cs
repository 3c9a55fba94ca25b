/*
 * Stand-in for the companion mod Artisan Mastery: its plugin registers its prefabs when the
 * scene wakes, keeps its map sprites, and tracks marked galleons on the map with its own pins
 * (NavigationMarkPatch) and shows the mark's indicator when the upgrades are applied
 * (NavigationMarkShipUpgradeSyncPatch).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Artisan_Mastery
{
    [BepInPlugin("Dreanegade.Artisan_Mastery", "Artisan Mastery", PluginVersion.Value)]
    public class Artisan_MasteryPlugin : BaseUnityPlugin
    {
        public static readonly Dictionary<string, Sprite> PinSprites = new Dictionary<string, Sprite>();

        private void Awake()
        {
            PinSprites["PinNavigationMark_DO"] = new Sprite { name = "PinNavigationMark_DO" };
            new Harmony("Dreanegade.Artisan_Mastery").PatchAll(typeof(Artisan_MasteryPlugin).Assembly);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    public static class PrefabRegistration
    {
        public static void Postfix(ZNetScene __instance)
        {
            foreach (GameObject prefab in Prefabs.All(__instance)) __instance.AddPrefab(prefab);
        }
    }

    /// <summary>Pins every marked galleon on the local map.</summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    public static class NavigationMarkPatch
    {
        public static void Postfix(ZNetScene __instance) => __instance.gameObject.AddComponent<MarkTracker>();
    }

    /// <summary>Shows the mark's indicator on a marked galleon.</summary>
    [HarmonyPatch(typeof(ShipUpgradeTable), nameof(ShipUpgradeTable.ApplyAllUpgrades))]
    public static class NavigationMarkShipUpgradeSyncPatch
    {
        public static void Postfix(ShipUpgradeTable __instance)
        {
            Transform indicator = __instance.transform.Find("Upgrades/Mark/Indicator");
            if (indicator) indicator.gameObject.SetActive(__instance.Has(ShipUpgradeTable.Mark));
        }
    }

    public class MarkTracker : MonoBehaviour
    {
        private readonly Dictionary<ZDOID, Minimap.PinData> pins = new Dictionary<ZDOID, Minimap.PinData>();

        private void Update()
        {
            if (!Minimap.instance) return;
            foreach (ShipUpgradeTable table in FindObjectsOfType<ShipUpgradeTable>())
            {
                ZDO zdo = table.GetComponent<ZNetView>().GetZDO();
                if (zdo == null || !table.Has(ShipUpgradeTable.Mark)) continue;
                if (!pins.TryGetValue(zdo.m_uid, out Minimap.PinData pin))
                    pins[zdo.m_uid] = pin = Minimap.instance.AddPin(zdo.GetPosition(), Minimap.PinType.Icon3, "$ship_galleon_DO", false, false);
                pin.m_pos = zdo.GetPosition();
            }
        }
    }

    /// <summary>Turns the galleon's upgrade parts on and off as its ZDO says.</summary>
    public class ShipUpgradeTable : MonoBehaviour
    {
        public const string Mark = "upgrade_mark", Anchor = "upgrade_anchor", Cannons = "upgrade_cannons";
        private static readonly (string Key, string Path)[] Parts = { (Mark, "Upgrades/Mark"), (Anchor, "Upgrades/Anchor"), (Cannons, "Cannons") };
        private ZNetView nview;
        private uint applied = uint.MaxValue;

        private void Awake() => nview = GetComponent<ZNetView>();

        private void Update()
        {
            if (nview.IsValid() && nview.GetZDO().DataRevision != applied) ApplyAllUpgrades();
        }

        public bool Has(string upgrade) => nview.IsValid() && nview.GetZDO().GetBool(upgrade);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyAllUpgrades()
        {
            if (!nview.IsValid()) return;
            applied = nview.GetZDO().DataRevision;
            foreach ((string key, string path) in Parts)
            {
                Transform part = transform.Find(path);
                if (part) part.gameObject.SetActive(Has(key));
            }
        }
    }
}
