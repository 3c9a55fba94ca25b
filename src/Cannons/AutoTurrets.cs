/*
 * Fires a galleon's cannons automatically at nearby hostile creatures while the local player holds
 * the helm, and has the ship's network owner carry out each shot. A Player.Update postfix tracks
 * which galleon the player steers and lists its barrels. When armed, it runs a throttled scan that
 * picks the nearest valid targets, a free barrel and an ammo type that the hold or the pack holds,
 * then sends at most one fire request per scan to the owner. The owner checks the request, spends
 * hold ammo, fires and replies with an outcome. The requester then spends pack ammo or backs that
 * barrel off for a while. Static fields hold the helm state shared by the scan, the replies, and
 * the hover and HUD patches.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Artisan_Mastery;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace JalneTix.Cannons
{
    internal static class AutoTurrets
    {
        /// <summary>
        /// These RPC names are registered on every galleon's net view by Register. Request,
        /// OwnerFire and Result must use the same names on all peers.
        /// </summary>
        private const string FireRpc = "GR_AutoCannonFire";
        private const string ResultRpc = "GR_AutoCannonResult";
        /// <summary>
        /// Ammo index of the bomb. Its bit is cleared from both ammo masks, and the owner refuses
        /// it, when bombs are disabled in the settings.
        /// </summary>
        private const int BombAmmo = AutoCannonSettings.Bomb;

        /// <summary>
        /// Helm state for the galleon the local player is steering. It is reset whenever Update
        /// sees a different ship or no ship, and it is read by the hover and HUD patches.
        /// </summary>
        private static Ship helmShip;
        private static CannonFireRoot helmRoot;
        private static ZDOID helmId;
        private static bool armed;
        /// <summary>
        /// nextScan throttles Scan, lastShot enforces the spacing between any two shots, and
        /// lastNotice limits on-screen warnings to one per six seconds.
        /// </summary>
        private static float nextScan, lastShot, lastNotice;
        /// <summary>
        /// Barrel index where the next scan starts its round robin, so successive shots rotate
        /// across the cannons rather than always using the first free one.
        /// </summary>
        private static int cursor;

        /// <summary>
        /// Cannon transforms under the root's cannon path that have a muzzle. A barrel's name also
        /// serves as its key for cooldowns, pending requests and RPC payloads.
        /// </summary>
        private static readonly List<Transform> barrels = new List<Transform>(16);
        /// <summary>
        /// Reused on every scan to avoid allocations. The full nearby list is also handed to the
        /// aim planner along with each target.
        /// </summary>
        private static readonly List<Character> nearby = new List<Character>(64);
        /// <summary>
        /// Candidate targets paired with their squared distance from the ship.
        /// </summary>
        private static readonly List<(Character, float)> targets = new List<(Character, float)>(32);
        /// <summary>
        /// For each (ship, barrel), the time until which the barrel is not tried again. It is set
        /// when a request goes out, so no second request is sent before the owner answers, and
        /// Result then clears or replaces it.
        /// </summary>
        private static readonly Dictionary<(ZDOID, string), float> waiting = new Dictionary<(ZDOID, string), float>();
        /// <summary>
        /// Used only for diagnostics. Maps each rejection pattern to its count and to the first
        /// full reason that produced it.
        /// </summary>
        private static readonly Dictionary<string, (int, string)> rejections = new Dictionary<string, (int, string)>();

        private static bool Diagnostics => AutoCannonSettings.Diagnostics.Value;
        private static string Key => AutoCannonSettings.Shortcut.Value.ToString();

        private static void Update(Player player)
        {
            // A ShipControlls is found only when the feature is enabled, the player is alive and
            // the controlled object is a helm. Anything else leads to a null ship and clears the
            // helm state below.
            var controls = AutoCannonSettings.Enabled.Value && !player.IsDead() ? player.GetDoodadController() as ShipControlls : null;
            Ship ship = controls && ArtisanGalleon.IsGalleon(controls.m_ship) ? controls.m_ship : null;
            // This block runs only when the steered ship changes, including leaving the helm.
            // Taking the helm again after leaving resets armed to the StartArmed setting.
            if (ship != helmShip)
            {
                helmShip = ship;
                helmRoot = ship ? ship.GetComponent<CannonFireRoot>() : null;
                helmId = ArtisanGalleon.ShipId(ship);
                armed = helmRoot && AutoCannonSettings.StartArmed.Value;
                // Barrels and the cursor are rebuilt for the new ship, so transforms from a
                // previous ship are never used.
                barrels.Clear();
                cursor = 0;
                if (helmRoot)
                {
                    Transform cannonRoot = helmRoot.transform.Find(helmRoot.CannonRootPath);
                    if (!ReferenceEquals(cannonRoot, null))
                    {
                        foreach (Transform cannon in cannonRoot)
                        {
                            // Only children with a muzzle are kept, so fittings without one are
                            // never aimed or fired.
                            if (helmRoot.FindMuzzle(cannon)) barrels.Add(cannon);
                        }
                    }
                }
            }
            // With no cannon root at the helm, neither the toggle nor the scan runs.
            if (!helmRoot) return;

            // The shortcut toggles only while no menu, console, text input, inventory, store, map
            // or chat has focus. Typing the key into one of those never arms the cannons.
            if (AutoCannonSettings.Shortcut.Value.IsDown() && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() &&
                !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() && !Chat.instance.HasFocus())
            {
                armed = !armed;
                player.Message(MessageHud.MessageType.Center, armed ? "Автотурелі увімкнено" : "Автотурелі вимкнено");
            }
            float now = Time.time;
            if (armed && now >= nextScan)
            {
                // The next scan time is set before scanning, so a scan that returns early still
                // waits a full interval.
                nextScan = now + AutoCannonSettings.ScanInterval.Value;
                Scan(player, now);
            }
        }

        /// <summary>
        /// A barrel counts as mounted only while its object exists and is active in the scene.
        /// </summary>
        private static bool Mounted(Transform barrel) => barrel && barrel.gameObject.activeInHierarchy;

        private static void Scan(Player player, float now)
        {
            // Enforces the global spacing between shots. An inactive cannon root means no cannons
            // are fitted and nothing is tried.
            if (now < lastShot + AutoCannonSettings.Spacing.Value || barrels.Count == 0 ||
                !Mounted(helmRoot.transform.Find(helmRoot.CannonRootPath))) return;
            ZNetView view = ArtisanGalleon.Host.Invoke(helmRoot);
            // Requests go to the ZDO owner, so without a valid view that has an owner there is
            // nobody to fire.
            if (!view || !view.IsValid() || !view.GetZDO().HasOwner()) return;

            Vector3 origin = helmShip.transform.position;
            nearby.Clear();
            // Characters are gathered with 16 m of slack, then kept within MaxRange plus 10 m by
            // comparing squared distances, which avoids a square root per character.
            Character.GetCharactersInRange(origin, AutoCannonSettings.MaxRange + 16f, nearby);
            targets.Clear();
            float reach = AutoCannonSettings.MaxRange + 10f;
            foreach (Character character in nearby)
            {
                if (!AutoAim.ValidTarget(player, character)) continue;
                float distance = (character.transform.position - origin).sqrMagnitude;
                if (distance <= reach * reach) targets.Add((character, distance));
            }
            if (targets.Count == 0) return;
            // Sorted nearest first. For example, with Candidates set to 3 and five valid targets,
            // the three closest are kept and two are dropped.
            targets.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            int candidates = AutoCannonSettings.Candidates.Value;
            if (targets.Count > candidates) targets.RemoveRange(candidates, targets.Count - candidates);

            Container hold = ArtisanGalleon.Hold(helmShip);
            // Available returns a bitmask with bit n set when ammo type n is present. The sources
            // are then filtered and combined with bit operations.
            int inventoryAmmo = ArtisanGalleon.Available(player.GetInventory());
            int holdAmmo = ArtisanGalleon.CanUseHold(hold, player.GetPlayerID()) ? ArtisanGalleon.Available(hold.GetInventory()) : 0;
            AmmoSourceOrder order = AutoCannonSettings.Sources.Value;
            // The source order can exclude one source entirely by zeroing its mask.
            if (order == AmmoSourceOrder.HoldOnly) inventoryAmmo = 0;
            if (order == AmmoSourceOrder.HelmsmanOnly) holdAmmo = 0;
            if (!AutoCannonSettings.Bombs.Value)
            {
                // Clears the bomb's bit, 1 << 4, from both masks.
                inventoryAmmo &= ~(1 << BombAmmo);
                holdAmmo &= ~(1 << BombAmmo);
            }
            // Shown only when neither source has any allowed ammo. Notice limits the warning to
            // once per six seconds.
            if ((inventoryAmmo | holdAmmo) == 0)
            {
                Notice(player, now, "Автотурелі: немає ядер ні в інвентарі, ні в трюмі");
                return;
            }
            bool holdFirst = order == AmmoSourceOrder.HoldThenHelmsman || order == AmmoSourceOrder.HoldOnly;
            // The cannon root's own per-barrel ready times. TryFire on the owner and the Reload
            // patch on other peers write into this dictionary.
            Dictionary<string, float> nextFire = ArtisanGalleon.NextFire.Invoke(helmRoot);
            // Budget of aim checks for the whole scan, passed by reference to AutoAim.Plan. Once
            // it reaches zero, the barrel loop ends.
            int checks = AutoCannonSettings.Checks.Value;
            // Cleared so that the report covers only this scan.
            if (Diagnostics) rejections.Clear();

            for (int i = 0; i < barrels.Count && checks > 0; i++)
            {
                // Round robin from the cursor: with four barrels and cursor 2, the order is 2, 3,
                // 0, 1.
                int index = (cursor + i) % barrels.Count;
                Transform barrel = barrels[index];
                if (!Mounted(barrel)) continue;
                var key = (helmId, barrel.name);
                // Skips barrels that are still reloading and barrels with a request in flight or
                // in back-off.
                if (nextFire.TryGetValue(barrel.name, out float ready) && ready > now) continue;
                if (waiting.TryGetValue(key, out float pending) && pending > now) continue;

                // Ammo types are tried in the configured priority order, separately for each
                // barrel.
                foreach (int ammo in AutoCannonSettings.Priority)
                {
                    bool fromHold;
                    // Takes the preferred source when it has this ammo, otherwise the other one.
                    // For example, with the hold first and iron only in the pack, fromHold is
                    // false. When neither source has it, the next ammo type is tried.
                    if (((holdFirst ? holdAmmo : inventoryAmmo) & (1 << ammo)) != 0) fromHold = holdFirst;
                    else if (((holdFirst ? inventoryAmmo : holdAmmo) & (1 << ammo)) != 0) fromHold = !holdFirst;
                    else continue;

                    // An ammo type the root has no profile for is skipped.
                    if (!ArtisanGalleon.Profile(helmRoot, ammo, out AmmoProfile profile)) continue;
                    foreach (var target in targets)
                    {
                        if (!AutoAim.Plan(helmRoot, barrel, barrel.name, ammo, profile, player, target.Item1, nearby, ref checks, out AutoAim.Solution solution))
                        {
                            if (Diagnostics) Tally(barrel.name + " → " + target.Item1.GetHoverName() + ": " + AutoAim.Reason);
                            // A failed plan moves on to the next, farther target while budget
                            // remains, and otherwise leaves the target loop.
                            if (checks > 0) continue;
                            break;
                        }
                        // Blocks this barrel for 1.5 s until the owner's reply clears or resets
                        // the entry.
                        waiting[key] = now + 1.5f;
                        Request(view, player, barrel.name, ammo, solution, fromHold);
                        lastShot = now;
                        // The next scan begins with the barrel after this one.
                        cursor = (index + 1) % barrels.Count;
                        if (Diagnostics)
                            Plugin.Log.LogInfo("Auto fire: " + barrel.name + " fires " + AutoCannonSettings.Ammo[ammo] + " from the " +
                                (fromHold ? "hold" : "inventory") + " " + string.Format("at {0} ({1:0.0} m), yaw {2:0.0}, pitch {3:0.0}.",
                                target.Item1.GetHoverName(), Mathf.Sqrt(target.Item2), solution.Angles.x, solution.Angles.y));
                        // At most one shot is fired per scan.
                        return;
                    }
                    // After every target has failed with this ammo, the next ammo type is tried
                    // only when the last rejection was out of range. Any other reason moves on to
                    // the next barrel.
                    if (!AutoAim.Reason.StartsWith("out of range", System.StringComparison.Ordinal)) break;
                }
            }

            // Logs the grouped rejections and the nearest target. targets cannot be empty here,
            // because an empty list returned earlier.
            if (!Diagnostics || rejections.Count == 0) return;
            var report = new StringBuilder();
            foreach (var rejection in rejections)
                report.Append("\n    ").Append(rejection.Value.Item1).Append(" × ").Append(rejection.Value.Item2);
            Plugin.Log.LogInfo(string.Format("Auto fire: no shot this scan, {0} target(s), nearest {1} ", targets.Count, targets[0].Item1.GetHoverName()) +
                string.Format("at {0:0.0} m:{1}", Mathf.Sqrt(targets[0].Item2), report));
        }

        private static void Request(ZNetView view, Player player, string cannon, int ammo, AutoAim.Solution solution, bool fromHold)
        {
            // The write order here must match the read order in OwnerFire.
            var pkg = new ZPackage();
            pkg.Write(cannon);
            pkg.Write(ammo);
            pkg.Write(solution.Angles.x);
            pkg.Write(solution.Angles.y);
            pkg.Write(solution.Lifetime);
            pkg.Write(fromHold);
            pkg.Write(player.GetPlayerID());
            // Sent only to the ship's owner, who validates the request and fires.
            view.InvokeRPC(view.GetZDO().GetOwner(), FireRpc, pkg);
        }

        private static void OwnerFire(CannonFireRoot root, long sender, ZPackage pkg)
        {
            ZNetView view = ArtisanGalleon.Host.Invoke(root);
            // Runs on whichever peer receives the request. It does nothing unless this peer owns
            // the ship.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            string cannon = pkg.ReadString();
            int ammo = pkg.ReadInt();
            float yaw = pkg.ReadSingle();
            float pitch = pkg.ReadSingle();
            float lifetime = pkg.ReadSingle();
            bool fromHold = pkg.ReadBool();
            long playerId = pkg.ReadLong();
            Outcome outcome = TryFire(root, sender, cannon, ammo, yaw, pitch, lifetime, fromHold, playerId);
            if (Diagnostics && outcome != Outcome.Fired)
                Plugin.Log.LogInfo(string.Format("Auto fire: owner refused {0}: {1}.", cannon, outcome));
            // Result reads the reply fields in this order. The reply goes back only to the
            // requester.
            var reply = new ZPackage();
            reply.Write(cannon);
            reply.Write((byte)outcome);
            reply.Write(fromHold);
            reply.Write(ammo);
            view.InvokeRPC(sender, ResultRpc, reply);
        }

        /// <summary>
        /// Checks run in order: helm, settings and ammo profile, barrel, reload, then the hold. The
        /// first failure becomes the outcome, and nothing is spent unless all checks pass.
        /// </summary>
        private static Outcome TryFire(CannonFireRoot root, long sender, string cannon, int ammo, float yaw, float pitch, float lifetime, bool fromHold, long playerId)
        {
            Ship ship = root.GetComponent<Ship>();
            Player player = Player.GetPlayer(playerId);
            // The sender must own the Player whose ID it sent, and that player must be the one
            // using this ship's helm, so one peer cannot fire in another player's name.
            if (!ship || !ship.m_shipControlls || ship.m_shipControlls.GetUser() != playerId || !player || player.GetOwner() != sender)
                return Outcome.NotHelmsman;
            // Bombs are refused here when disabled, whatever the requester allowed.
            if (!AutoCannonSettings.Enabled.Value || (!AutoCannonSettings.Bombs.Value && ammo == BombAmmo) ||
                !ArtisanGalleon.Profile(root, ammo, out AmmoProfile profile))
                return Outcome.Invalid;

            Transform barrel = root.FindCannonTransform(cannon);
            Transform muzzle = root.FindMuzzle(barrel);
            if (!muzzle || !barrel.gameObject.activeInHierarchy) return Outcome.Invalid;

            Dictionary<string, float> nextFire = ArtisanGalleon.NextFire.Invoke(root);
            float now = Time.time;
            // The owner's own reload time decides, since the requester's copy of the cooldowns may
            // lag behind.
            if (nextFire.TryGetValue(cannon, out float ready) && now < ready) return Outcome.Reloading;

            // Hold ammo is spent here on the owner. Pack ammo is spent by the requester only after
            // a Fired reply.
            if (fromHold)
            {
                Container hold = ArtisanGalleon.Hold(ship);
                if (!ArtisanGalleon.CanUseHold(hold, playerId)) return Outcome.HoldBusy;
                ItemDrop.ItemData item = ArtisanGalleon.FindAmmo(hold.GetInventory(), ammo);
                if (item == null) return Outcome.NoAmmo;
                hold.GetInventory().RemoveItem(item, 1);
            }
            // The cooldown is never below 0.05 s. It is recorded before firing, so a second
            // request for the same barrel gets Reloading.
            float cooldown = Mathf.Max(0.05f, root.CooldownSeconds);
            nextFire[cannon] = now + cooldown;
            root.GetAimLimits(cannon, out float minYaw, out float maxYaw, out float minPitch, out float maxPitch);
            // The requested angles are clamped to this cannon's aim limits, and the profile's
            // pitch offset is added after clamping.
            Vector3 direction = root.ComputeWorldDirection(barrel, cannon, profile.PitchDegrees + Mathf.Clamp(pitch, minPitch, maxPitch),
                Mathf.Clamp(yaw, minYaw, maxYaw));
            // Spawn is moved forward along the aim direction, never backward.
            Vector3 spawn = muzzle.position + direction * Mathf.Max(0f, root.SpawnForwardOffset);
            // Lifetime is clamped to between 0.1 and 20 s.
            ArtisanGalleon.Fire(root, cannon, profile, spawn, muzzle.position, direction, player, true, Mathf.Clamp(lifetime, 0.1f, 20f), cooldown);
            return Outcome.Fired;
        }

        /// <summary>
        /// Runs on the requester when the owner replies. The key is built from the root so that it
        /// matches the one Scan stored.
        /// </summary>
        private static void Result(CannonFireRoot root, ZPackage pkg)
        {
            string cannon = pkg.ReadString();
            var outcome = (Outcome)pkg.ReadByte();
            bool fromHold = pkg.ReadBool();
            int ammo = pkg.ReadInt();
            var key = (ArtisanGalleon.ShipId(root), cannon);
            // Any reply ends the in-flight wait. The cases below may then set a new back-off.
            waiting.Remove(key);
            Player player = Player.m_localPlayer;
            if (!player) return;
            float now = Time.time;
            switch (outcome)
            {
                case Outcome.Fired:
                    // The owner has already taken hold ammo.
                    if (fromHold) break;
                    ItemDrop.ItemData item = ArtisanGalleon.FindAmmo(player.GetInventory(), ammo);
                    // If the pack no longer holds that ammo, nothing is removed.
                    if (item != null) player.GetInventory().RemoveItem(item, 1);
                    break;
                // Reloading retries after 0.5 s, while hold busy and every other refusal back off
                // for 2 s.
                case Outcome.Reloading:
                    waiting[key] = now + 0.5f;
                    break;
                case Outcome.HoldBusy:
                    waiting[key] = now + 2f;
                    Notice(player, now, "Автотурелі: трюм відкритий або недоступний");
                    break;
                default:
                    waiting[key] = now + 2f;
                    break;
            }
        }

        private static void Notice(Player player, float now, string text)
        {
            // A single timer is shared by all warnings, so any message suppresses the others for
            // six seconds.
            if (now < lastNotice + 6f) return;
            lastNotice = now;
            player.Message(MessageHud.MessageType.Center, text);
        }

        private static void Tally(string reason)
        {
            int detail = reason.IndexOf(" (", System.StringComparison.Ordinal);
            // Groups reasons that differ only in numbers. Text from the first " (" onward is
            // dropped, and runs of digits and dots become #, so "pitch 12 over 10" and "pitch 3
            // over 10" both count as "pitch # over #".
            string pattern = Regex.Replace(detail < 0 ? reason : reason.Substring(0, detail), @"[\d.]+", "#");
            // The first reason seen for a pattern is kept as its example.
            rejections[pattern] = rejections.TryGetValue(pattern, out var seen) ? (seen.Item1 + 1, seen.Item2) : (1, reason);
        }

        [HarmonyPatch(typeof(CannonFireRoot), "Awake")]
        private static class Register
        {
            /// <summary>
            /// When Prepare returns false, Harmony skips the patch.
            /// </summary>
            private static bool Prepare() => CannonModule.Enabled;

            private static void Postfix(CannonFireRoot __instance)
            {
                ZNetView view = ArtisanGalleon.Host.Invoke(__instance);
                // Only galleons with a valid view get the RPCs.
                if (!view || !view.IsValid() || !ArtisanGalleon.IsGalleon(__instance)) return;
                CannonFireRoot root = __instance;
                // Both handlers are registered on every peer, and OwnerFire ignores requests on
                // peers that do not own the ship.
                view.Register<ZPackage>(FireRpc, (sender, pkg) => OwnerFire(root, sender, pkg));
                view.Register<ZPackage>(ResultRpc, (sender, pkg) => Result(root, pkg));
            }
        }

        [HarmonyPatch(typeof(CannonFireRoot), "RPC_Cooldown")]
        private static class Reload
        {
            private static bool Prepare() => CannonModule.Enabled;

            private static void Postfix(CannonFireRoot __instance, long sender, string cannonName, float duration)
            {
                ZNetView view = ArtisanGalleon.Host.Invoke(__instance);
                // Acts only on peers that do not own the ship, and only for cooldowns sent by the
                // current owner. The owner has already set the time in TryFire.
                if (!ArtisanGalleon.IsGalleon(__instance) || string.IsNullOrEmpty(cannonName) || !view || !view.IsValid() ||
                    view.IsOwner() || sender != view.GetZDO().GetOwner()) return;
                // Mirrors the reload into the local ready times, so Scan does not plan a shot that
                // the owner would refuse as Reloading.
                ArtisanGalleon.NextFire.Invoke(__instance)[cannonName] = Time.time + Mathf.Max(0.05f, duration);
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class LocalHelm
        {
            private static bool Prepare() => CannonModule.Enabled;

            private static void Postfix(Player __instance)
            {
                // Only the local player drives the helm logic.
                if (__instance == Player.m_localPlayer) Update(__instance);
            }
        }

        [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
        private static class HelmHover
        {
            private static bool Prepare() => CannonModule.Enabled;

            private static void Postfix(ShipControlls __instance, ref string __result)
            {
                if (!AutoCannonSettings.Enabled.Value || !ArtisanGalleon.IsGalleon(__instance.m_ship)) return;
                // For the ship being steered, the hover shows the live state. For other galleons,
                // it shows the StartArmed value that taking their helm would apply.
                bool active = __instance.m_ship == helmShip ? armed : AutoCannonSettings.StartArmed.Value;
                __result = __result + "\n[<color=yellow><b>" + Key + "</b></color>] Автотурелі: " + (active ? "увімкнено" : "вимкнено") + " (за стерном)";
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateShipHud")]
        private static class HelmHud
        {
            /// <summary>
            /// Vertical offset downward from the top edge of the ship controls panel.
            /// </summary>
            private const float Offset = -90f;
            private static TextMeshProUGUI label;

            private static bool Prepare() => CannonModule.Enabled;

            private static void Postfix(Hud __instance)
            {
                bool visible = helmRoot && __instance.m_shipHudRoot.activeSelf;
                // The label is created lazily, the first time it needs to show, and is then shown
                // or hidden on every HUD update.
                if (!label)
                {
                    if (!visible) return;
                    label = Create(__instance);
                }
                label.gameObject.SetActive(visible);
                if (!visible) return;
                string state = armed ? "<color=#7CFC7C>увімкнено</color>" : "<color=#B0B0B0>вимкнено</color>";
                string text = "Автотурелі: " + state + "  <color=yellow>[" + Key + "]</color>";
                // The text is reassigned only when it changes.
                if (label.text != text) label.text = text;
            }

            private static TextMeshProUGUI Create(Hud hud)
            {
                var go = new GameObject("TalverixAutoCannons", typeof(RectTransform));
                // Kept inactive while it is set up and activated at the end.
                go.SetActive(false);
                var rect = (RectTransform)go.transform;
                rect.SetParent(hud.m_shipControlsRoot.transform, false);
                // Pivot and anchors sit at the top centre, so Offset moves the label down from the
                // top of the panel.
                var top = new Vector2(0.5f, 1f);
                rect.pivot = top;
                rect.anchorMin = rect.anchorMax = top;
                rect.sizeDelta = new Vector2(420f, 28f);
                rect.anchoredPosition = new Vector2(0f, Offset);
                var text = go.AddComponent<TextMeshProUGUI>();
                // Borrows the hover name's font and material so that the label matches the HUD.
                var source = hud.m_hoverName;
                text.font = source.font;
                text.fontSharedMaterial = source.fontSharedMaterial;
                text.fontSize = 18f;
                text.alignment = TextAlignmentOptions.Center;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                // Not a raycast target, so the label never intercepts pointer input.
                text.raycastTarget = false;
                text.richText = true;
                go.SetActive(true);
                return text;
            }
        }

        /// <summary>
        /// Sent as a single byte and cast back in Result, so the order of members sets the wire
        /// values and must be the same on all peers.
        /// </summary>
        private enum Outcome : byte
        {
            Fired,
            Reloading,
            NoAmmo,
            HoldBusy,
            NotHelmsman,
            Invalid
        }
    }
}
