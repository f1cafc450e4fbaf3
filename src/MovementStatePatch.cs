using System.Collections.Generic;
using HarmonyLib;
using Reptile;

namespace Plugin
{
    /// <summary>
    /// Requests every movement state's afterimages on each player update. A general state stays on
    /// under its specific ones, so Priority decides which style shows, and a disabled specific
    /// state falls back to the general one.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlayer))]
    public static class MovementStatePatch
    {
        // The visual each player had on its last update, so a replaced visual can be released.
        private static readonly Dictionary<Player, CharacterVisual> LastVisuals = new Dictionary<Player, CharacterVisual>();

        private static void Postfix(Player __instance)
        {
            CharacterVisual visual = __instance.characterVisual;
            CharacterVisual lastVisual;
            // The old visual may already be destroyed; ReleaseVisual still purges it.
            if (LastVisuals.TryGetValue(__instance, out lastVisual) && !ReferenceEquals(lastVisual, visual))
            {
                AfterimageManager.ReleaseVisual(lastVisual);
            }

            LastVisuals[__instance] = visual;

            Config cfg = Plugin.CFG;
            Ability ability = __instance.ability;
            var trick = ability as GroundTrickAbility;
            var airTrick = ability as AirTrickAbility;
            var slide = ability as SlideAbility;
            var grind = ability as GrindAbility;
            bool grindTrick = grind != null && grind.trickTimer > 0f;

            // Names are the ones Config.cs gives each state, in its field order.
            Request(visual, "Static", cfg.staticaf, true);
            Request(visual, "Speed", cfg.speed, __instance.GetTotalSpeed() >= cfg.SpeedThreshold.Value);
            Request(visual, "Boost", cfg.boost, __instance.boosting);
            Request(visual, "Trick", cfg.trick, trick != null);
            Request(visual, "Trick (Boost)", cfg.boosttrick, trick != null && trick.boostTrick);
            Request(visual, "Air Trick", cfg.airtrick, airTrick != null);
            Request(visual, "Air Trick (Boost)", cfg.airboosttrick, airTrick != null && airTrick.trickType == AirTrickAbility.TrickType.BOOST_TRICK);
            // Exactly one slide state is active: super, else slope, else normal.
            Request(visual, "Slide (Normal)", cfg.slidenormal, slide != null && !slide.superSlide && !slide.slopeSlide);
            Request(visual, "Slide (Slope)", cfg.slideslope, slide != null && !slide.superSlide && slide.slopeSlide);
            Request(visual, "Slide (Super)", cfg.slidesuper, slide != null && slide.superSlide);
            Request(visual, "Air Dash", cfg.airDash, ability is AirDashAbility);
            Request(visual, "Grind (Normal)", cfg.grindnormal, grind != null);
            Request(visual, "Grind Trick", cfg.grindtrick, grindTrick);
            Request(visual, "Grind Trick (Boost)", cfg.grindboosttrick, grindTrick && grind.curTrickBoost);
            Request(visual, "Grind Corner", cfg.grindcorner, grind != null && grind.cornering);
        }

        private static void Request(CharacterVisual visual, string name, Config.MovementStateConfig state, bool active)
        {
            AfterimageManager.Request(visual, name, state.Enabled.Value && active, state.CurrentData);
        }
    }
}
