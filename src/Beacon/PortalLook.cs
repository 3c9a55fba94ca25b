/*
 * Makes a vanilla portal with no portal link, whose tag matches a ship in ShipDirectory, count as
 * connected for its visuals and hover text. Attach adds a disabled PortalLook to vanilla portals
 * on non-dedicated instances. Transpilers on UpdatePortal and GetHoverText insert bridge calls
 * after HaveTarget, EffectList.Create and TargetFound, and each bridge can change the result on
 * its way back. Apply switches the ship state on or off. While it is on, the component stays
 * enabled so Update pulses the emission colour, and Restore puts back every colour it changed.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace JalneTix.Beacon
{
    // A vanilla portal without a connection whose tag names a ship beacon counts as
    // connected: the tag is matched against the ship directory, the portal glow is
    // tinted and the hover text names the ship.
    internal sealed class PortalLook : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<TeleportWorld, bool> HadTarget = AccessTools.FieldRefAccess<TeleportWorld, bool>("m_hadTarget");
        private TeleportWorld portal;
        private ZNetView view;
        /// <summary>
        /// Directory revision the cached match was computed at; -1 forces a lookup the first time.
        /// </summary>
        private int revision = -1;
        private string cachedTag;
        private string match;
        /// <summary>
        /// Ship the portal is shown as connected to, or null. It drives the tint, the found state
        /// and whether the component is enabled.
        /// </summary>
        private string destination;
        /// <summary>
        /// Written by the hover bridge inside GetHoverText and read by the hover postfix in the
        /// same call.
        /// </summary>
        private string hoverDestination;
        private Color originalEmission;
        private float connectedAt;
        private PortalPalette idle;
        private PortalPalette flash;

        private string Match()
        {
            ZDO zdo = view.GetZDO();

            // A real portal link, or no ZDO, means no ship match.
            if (zdo == null || !zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                return null;

            string tag = zdo.GetString(ZDOVars.s_tag, "");

            // Looks up again only when the tag or the directory revision changed; otherwise the
            // cached result, null included, is reused.
            if (tag != cachedTag || revision != ShipDirectory.Revision)
            {
                cachedTag = tag;
                revision = ShipDirectory.Revision;
                match = ShipDirectory.Match(tag);
            }

            return match;
        }

        private bool Apply(string name)
        {
            // Same destination as before: returns false, so the caller leaves m_hadTarget alone.
            if (destination == name)
                return false;

            // The old tint is undone first, so originalEmission is always read from the untinted
            // portal, even when switching straight from one ship to another.
            Restore();
            destination = name;

            if (name != null)
            {
                originalEmission = portal.m_colorTargetfound;
                connectedAt = Time.time;

                // The target-found effect is recoloured along with the emission.
                if (portal.m_target_found)
                {
                    idle = new PortalPalette();
                    // The palette is kept so that Restore can undo the change to the target-found
                    // effect.
                    idle.Add(portal.m_target_found.gameObject, -portal.transform.forward);
                }

                // Start animating right away.
                enabled = true;
                Update();
            }

            return true;
        }

        // Pulses the tinted emission.
        private void Update()
        {
            // Phase climbs from 0 to 1 over 3.2 s and then jumps back. Brightness therefore rises
            // from 70% to 100% of the tinted colour and then drops. For example, at 1.6 s the
            // phase is 0.5 and the factor 0.85.
            float phase = Mathf.Repeat((Time.time - connectedAt) / 3.2f, 1f);
            Color target = PortalPalette.Tint(PortalPalette.Core, originalEmission) * (0.7f + 0.3f * phase);
            target.a = originalEmission.a;
            portal.m_colorTargetfound = target;

        }

        private void Restore()
        {
            if (destination == null)
                return;

            if (portal)
                portal.m_colorTargetfound = originalEmission;

            idle?.Restore();
            flash?.Restore();
            idle = null;
            flash = null;
            destination = null;
            // Stops Update until Apply is next called with a name.
            enabled = false;
        }

        private void OnDestroy() => Restore();

        // Inserts a call to the bridge right after the given call; the bridge gets the
        // call's result and the portal, and returns the value to go on with.
        private static CodeMatcher InjectAfter(CodeMatcher matcher, MethodInfo call, MethodInfo bridge)
        {
            // Searches forward from the matcher's current position, so consecutive calls must find
            // their targets in code order; it throws if a call is missing. After the matched call
            // its result is on the stack. ldarg.0 then pushes the TeleportWorld, and the bridge
            // takes both and leaves its own value.
            return matcher
                .MatchStartForward(new CodeMatch(instruction => instruction.Calls(call)))
                .ThrowIfInvalid("TeleportWorld is no longer calling " + call.Name)
                .Advance(1)
                .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, bridge));
        }

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static class Attach
        {
            private static bool Prepare() => BeaconModule.Enabled;

            private static void Postfix(TeleportWorld __instance, ZNetView ___m_nview)
            {
                // Only vanilla portals on a running, non-dedicated instance get a component.
                // Without one, every bridge passes the vanilla result through unchanged.
                if (!ZNet.instance || ZNet.instance.IsDedicated() || !PortalTravel.IsVanillaPortal(___m_nview.GetZDO()))
                    return;

                PortalLook look = __instance.gameObject.AddComponent<PortalLook>();
                look.portal = __instance;
                look.view = ___m_nview;
                // Starts disabled; Apply enables it once a ship matches.
                look.enabled = false;
            }
        }

        // Hooks into UpdatePortal after HaveTarget, the teleport effect and TargetFound.
        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        private static class VisualUpdate
        {
            private static bool Prepare() => BeaconModule.Enabled;

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                CodeMatcher matcher = new CodeMatcher(instructions);
                // These must stay in this order, since each search starts where the previous one
                // stopped.
                InsertAfter(matcher, AccessTools.DeclaredMethod(typeof(TeleportWorld), "HaveTarget"), "Connected");
                InsertAfter(matcher, AccessTools.DeclaredMethod(typeof(EffectList), "Create"), "TintFlash");
                InsertAfter(matcher, AccessTools.DeclaredMethod(typeof(TeleportWorld), "TargetFound"), "Found");
                return matcher.InstructionEnumeration();
            }

            private static void InsertAfter(CodeMatcher matcher, MethodInfo call, string bridge)
            {
                InjectAfter(matcher, call, AccessTools.DeclaredMethod(typeof(VisualUpdate), bridge));
            }

            private static bool Connected(bool vanilla, TeleportWorld portal)
            {
                if (!portal.TryGetComponent(out PortalLook look))
                    return vanilla;

                // A vanilla connection takes precedence over a ship match.
                string name = vanilla ? null : look.Match();

                // m_hadTarget is reset only on a real change of destination, on or off; repeat
                // frames with the same result leave it as it is.
                if (look.Apply(name))
                    HadTarget(portal) = false;

                return vanilla || name != null;
            }

            private static bool Found(bool vanilla, TeleportWorld portal)
            {
                // A ship destination also counts as found.
                return vanilla || portal.TryGetComponent(out PortalLook look) && look.destination != null;
            }

            private static GameObject[] TintFlash(GameObject[] effects, TeleportWorld portal)
            {
                // Effects just created for a ship-connected portal get their own palette, which
                // Restore undoes together with the idle one.
                if (effects.Length != 0 && portal.TryGetComponent(out PortalLook look) && look.destination != null)
                {
                    look.flash = new PortalPalette();

                    foreach (GameObject effect in effects)
                        look.flash.Add(effect, Vector3.zero);
                }

                return effects;
            }
        }

        // Adds the ship destination to the portal's hover text.
        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        private static class Hover
        {
            private static bool Prepare() => BeaconModule.Enabled;

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return InjectAfter(new CodeMatcher(instructions), AccessTools.DeclaredMethod(typeof(TeleportWorld), "HaveTarget"), AccessTools.DeclaredMethod(typeof(Hover), "Connected")).InstructionEnumeration();
            }

            private static bool Connected(bool vanilla, TeleportWorld portal)
            {
                if (!portal.TryGetComponent(out PortalLook look))
                    return vanilla;

                // Stored for the postfix, which runs after this body within the same GetHoverText
                // call.
                look.hoverDestination = vanilla ? null : look.Match();
                return vanilla || look.hoverDestination != null;
            }

            private static void Postfix(TeleportWorld __instance, ref string __result)
            {
                if (__instance.TryGetComponent(out PortalLook look) && look.hoverDestination != null)
                {
                    string note = BeaconModule.Text(
                        "→ Корабель «{0}» (лише в один бік)",
                        "→ Корабль «{0}» (только в одну сторону)",
                        "→ Ship ‘{0}’ (one-way only)");
                    // The ship name passes through RemoveRichTextTags before it is placed in the
                    // localised line.
                    __result = __result + "\n" + string.Format(note, look.hoverDestination.RemoveRichTextTags());
                }
            }
        }
    }
}
