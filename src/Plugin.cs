/*
 * BepInEx entry point. Awake binds every setting into static ConfigEntry fields, which the static
 * ghost classes and patches read through .Value each time they use a setting. Only then does it
 * apply every Harmony patch in the assembly, so the entries exist before any patched method runs.
 * Each frame, Update advances GhostState with the frame time and then calls GhostSync. OnDestroy
 * clears ghost state, resets GhostSync and removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace RevengeDeath
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only the patches applied under this
        /// id.
        /// </summary>
        public const string Guid = "com.dalrivex.vengeancesystem";
        public const string Name = "The Vengeance System";
        public const string Version = "1.0.0";

        /// <summary>
        /// Static so the other classes can log; it is assigned at the start of Awake, before
        /// anything logs.
        /// </summary>
        internal static ManualLogSource Log;
        private Harmony _harmony;

        /// <summary>
        /// The entries are static and read at use time, not cached, so every class sees the value
        /// currently held by the config file.
        /// </summary>
        internal static ConfigEntry<bool> ModEnabled;
        /// <summary>
        /// Read in three places: the arena test in RevengeTarget.InArena, times 1.5 for pulling the
        /// killer back to the grave, and times 2 for the target HUD range.
        /// </summary>
        internal static ConfigEntry<float> LeashRadius;
        internal static ConfigEntry<float> GhostTimeout;
        internal static ConfigEntry<float> GhostHealth;
        internal static ConfigEntry<bool> AllowBosses;
        internal static ConfigEntry<float> RevengeCooldown;
        internal static ConfigEntry<float> ReviveHealth;
        internal static ConfigEntry<float> BloodlustSeconds;
        internal static ConfigEntry<float> TensionSeconds;
        internal static ConfigEntry<bool> SkipAtSea;
        /// <summary>
        /// Used by RevengeTarget.IsAtSea: the ground must lie more than this many meters below the
        /// water level.
        /// </summary>
        internal static ConfigEntry<float> SeaDepth;
        internal static ConfigEntry<bool> GrudgeEnabled;
        /// <summary>
        /// The only integer setting, so it is given its own int range instead of going through
        /// Ranged.
        /// </summary>
        internal static ConfigEntry<int> GrudgeMaxStars;
        internal static ConfigEntry<bool> SpoilsTrophy;
        internal static ConfigEntry<float> VengefulDuration;
        internal static ConfigEntry<float> VengefulDamage;
        internal static ConfigEntry<float> BystanderDistance;
        internal static ConfigEntry<float> WinGracePeriod;
        internal static ConfigEntry<Color> EdgeColor;
        internal static ConfigEntry<float> EdgeStrength;
        internal static ConfigEntry<float> EdgeReach;
        internal static ConfigEntry<float> EdgePulse;
        internal static ConfigEntry<Color> TensionColor;
        internal static ConfigEntry<Color> KillerOutlineColor;
        internal static ConfigEntry<float> KillerOutlineWidth;
        internal static ConfigEntry<Color> GhostOutlineColor;
        internal static ConfigEntry<float> GhostOutlineWidth;
        internal static ConfigEntry<float> GhostGlow;

        private void Awake()
        {
            Log = Logger;

            ModEnabled = Config.Bind("General", "Enabled", true, "Turn the revenge death mechanic on or off.");
            LeashRadius = Config.Bind("General", "LeashRadius", 30f,
                "Size (meters) of the fight area around your grave. You and your killer can only hurt " +
                "each other inside it; a killer that strays out walks back (and is pulled back if it goes far).");
            GhostTimeout = Config.Bind("General", "GhostTimeout", 120f,
                "Seconds you have as a ghost to kill the target before the normal respawn.");
            GhostHealth = Config.Bind("General", "GhostHealth", 50f,
                "Health of the ghost. If it hits zero, normal respawn.");
            AllowBosses = Config.Bind("General", "AllowBosses", false, "Allow revenge fights when a boss kills you.");
            RevengeCooldown = Config.Bind("General", "RevengeCooldown", 300f,
                "After winning a revenge fight, your spirit is spent for this many seconds: dying again " +
                "in that time is a normal death. 0 = no cooldown.");
            // Ranged attaches an AcceptableValueRange, so BepInEx clamps a value outside it; here
            // ReviveHealth stays between 0.05 and 1.
            ReviveHealth = Config.Bind("General", "ReviveHealth", 0.5f, Ranged(
                "Health you come back with after a win, as a fraction of max health (0.5 = half). " +
                "Never less than the ghost had.", 0.05f, 1f));
            BloodlustSeconds = Config.Bind("General", "BloodlustSeconds", 5f, Ranged(
                "Seconds added to the ghost timer each time you hit your killer (never above GhostTimeout). 0 = off.", 0f, 30f));
            TensionSeconds = Config.Bind("General", "TensionSeconds", 15f, Ranged(
                "In the last this-many seconds the screen edge pulses like a heartbeat and the icon flashes. 0 = off.", 0f, 60f));
            SkipAtSea = Config.Bind("General", "SkipAtSea", true,
                "Dying at sea (swimming or on a boat over deep water) is always a normal death.");
            SeaDepth = Config.Bind("General", "SeaDepth", 4f,
                "How deep (meters) the water under you must be to count as 'at sea'.");
            // Both bystander settings are grouped under their own section header in the config
            // file.
            BystanderDistance = Config.Bind("Bystanders", "SendAwayDistance", 40f,
                "Other creatures near the grave (not your killer) wander off to about this far (meters) from the grave during the fight.");
            WinGracePeriod = Config.Bind("Bystanders", "WinGracePeriod", 30f,
                "Seconds after a win that the creatures sent away keep ignoring you, so they don't swarm you right away.");

            GrudgeEnabled = Config.Bind("Grudge and Spoils", "Grudge", true,
                "If you lose a revenge fight, your killer gains a star, heals up and earns a name.");
            GrudgeMaxStars = Config.Bind("Grudge and Spoils", "GrudgeMaxStars", 2,
                new ConfigDescription("Most stars a grudge can give a creature (the game's normal maximum is 2).",
                new AcceptableValueRange<int>(0, 5)));
            SpoilsTrophy = Config.Bind("Grudge and Spoils", "GuaranteedTrophy", true,
                "Your killer (and any grudge creature) always drops its trophy when it dies.");
            VengefulDuration = Config.Bind("Grudge and Spoils", "VengefulDuration", 60f,
                "Seconds of the 'Vengeful' damage boost after winning a revenge fight. 0 = off.");
            VengefulDamage = Config.Bind("Grudge and Spoils", "VengefulDamage", 0.2f, Ranged(
                "Extra damage while Vengeful (0.2 = +20%).", 0f, 1f));

            // The color defaults are RGBA values in the 0 to 1 range, with full alpha.
            EdgeColor = Config.Bind("Visuals - Screen edge", "Color", new Color(0.55f, 0.8f, 1f, 1f),
                "Color of the frost around the screen edges while you're a ghost.");
            EdgeStrength = Config.Bind("Visuals - Screen edge", "Strength", 0.23f,
                Ranged("How strong the colored edge is. 0 = off.", 0f, 1f));
            EdgeReach = Config.Bind("Visuals - Screen edge", "Reach", 0.25f,
                Ranged("How far the edge reaches toward the middle. 0 = only the very corners, 1 = most of the screen.", 0f, 1f));
            EdgePulse = Config.Bind("Visuals - Screen edge", "Pulse", 0.08f,
                Ranged("How much the edge slowly brightens and fades. 0 = steady.", 0f, 0.3f));
            TensionColor = Config.Bind("Visuals - Screen edge", "TensionColor", new Color(0.85f, 0.1f, 0.1f, 1f),
                "Color the edge turns in the last seconds (see TensionSeconds).");
            KillerOutlineColor = Config.Bind("Visuals - Outlines", "KillerColor", new Color(1f, 0.1f, 0.1f, 1f),
                "Outline color of the creature that killed you.");
            KillerOutlineWidth = Config.Bind("Visuals - Outlines", "KillerWidth", 0.015f,
                Ranged("Outline width (meters, roughly) on your killer. 0 = no outline.", 0f, 0.1f));
            GhostOutlineColor = Config.Bind("Visuals - Outlines", "GhostColor", new Color(0.55f, 0.85f, 1f, 1f),
                "Outline (and glow) color on you while you're a ghost.");
            GhostOutlineWidth = Config.Bind("Visuals - Outlines", "GhostWidth", 0.017f,
                Ranged("Outline width (meters, roughly) on you as a ghost. 0 = no outline.", 0f, 0.1f));
            GhostGlow = Config.Bind("Visuals - Outlines", "GhostGlow", 0.35f,
                Ranged("How much your body glows in the ghost color. 0 = no glow.", 0f, 1f));

            // PatchAll scans this assembly for every class marked HarmonyPatch, which includes
            // each patch class in Patches.cs.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
            Log.LogInfo("[RevengeDeath] loaded");
        }

        /// <summary>
        /// Builds a description with a float range for BepInEx to enforce, keeping the Bind calls
        /// above short.
        /// </summary>
        private static ConfigDescription Ranged(string text, float min, float max)
        {
            return new ConfigDescription(text, new AcceptableValueRange<float>(min, max));
        }

        private void Update()
        {
            // GhostState advances with the frame's elapsed time before GhostSync runs in the same
            // frame.
            GhostState.Update(Time.deltaTime);
            GhostSync.Update();
        }

        private void OnDestroy()
        {
            // Ghost state is cleaned up and sync reset before the patches are removed. The
            // null-conditional call covers the case where Awake stopped before creating _harmony.
            GhostState.Cleanup(false);
            GhostSync.Reset();
            _harmony?.UnpatchSelf();
        }
    }
}
