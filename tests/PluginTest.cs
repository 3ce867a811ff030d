/*
 * Sets up each test's world and plugin, and lets tests read what was logged. Start writes the
 * test's config text to the plugin's config file and calls StandIn.Start. It then notes where the
 * shared console capture ends, adds Plugin to a loader object and builds the player and the boar.
 * All console output goes to one StringWriter that is never cleared, so Log returns only what came
 * after that mark. Tests run one at a time, so these marks don't mix. Call Start before using any
 * field, and Dispose removes the loader and the config file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RevengeDeath;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plugin as the loader does into a fresh stand-in world with a local player (an
/// equipped axe, wood and stone) and a boar 3 m away, whose trophy drops by chance 0.
/// </summary>
public abstract class PluginTest : IDisposable
{
    /// <summary>
    /// The path is relative to the working directory and built from Plugin.Guid. Start rewrites the
    /// file for each test and Dispose deletes it.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/" + Plugin.Guid + ".cfg";
    /// <summary>
    /// One writer holds the output of every test run in the process, and it keeps growing. Log cuts
    /// it at m_logStart.
    /// </summary>
    private static readonly StringWriter s_console = new StringWriter();
    private int m_logStart;
    protected GameObject m_loader;
    protected Player m_me;
    protected Character m_boar;
    protected GameObject m_trophy;

    static PluginTest() => Console.SetOut(s_console);

    protected void Start(string config = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, config);
        StandIn.Start();
        // The mark is taken after StandIn.Start and before the plugin is added, so Log leaves out
        // the world's startup output and keeps the plugin's.
        m_logStart = s_console.GetStringBuilder().Length;
        m_loader = new GameObject("BepInEx_Manager");
        // The config is written before this line, so it is already on disk when the component is
        // added.
        m_loader.AddComponent<Plugin>();
        m_me = StandIn.NewPlayer("Astrid", Vector3.zero);
        ItemDrop.ItemData axe = StandIn.ItemData("Axe", ItemType.OneHandedWeapon);
        m_me.GetInventory().AddItem(axe);
        m_me.EquipItem(axe);
        m_me.GetInventory().AddItem(StandIn.ItemData("Wood"));
        m_me.GetInventory().AddItem(StandIn.ItemData("Stone"));
        m_trophy = StandIn.Item("TrophyBoar", ItemType.Trophy);
        // The boar stands 3 m from the player at the origin, with 100 health. Its only drop is
        // m_trophy.
        m_boar = StandIn.NewCreature("Boar", new Vector3(3f, 0f, 0f), 100f, m_trophy, 0f);
    }

    /// <summary>What the plugin logged and the player was shown since Start.</summary>
    protected string Log => s_console.ToString().Substring(m_logStart);

    /// <summary>
    /// Escaping makes the match literal. Without it, "[Bonus]" would be read as a character class.
    /// </summary>
    protected static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

    /// <summary>
    /// Unlike Log, this covers every earlier test as well.
    /// </summary>
    protected static string AllLog => s_console.ToString();

    protected void Die() => StandIn.Hit(m_boar, m_me, 1000f);

    protected static string[] Names(Inventory inventory) => inventory.GetAllItems().Select(i => i.m_shared.m_name).ToArray();

    protected static Inventory Grave(TombStone stone) => stone.GetComponent<Container>().GetInventory();

    /// <summary>
    /// Returns null when no effect has that name. SingleOrDefault throws if two effects share the
    /// name.
    /// </summary>
    protected static T Effect<T>(Character c, string name) where T : StatusEffect =>
        (T)c.GetSEMan().GetStatusEffects().SingleOrDefault(se => se.m_name == name);

    protected static SkinnedMeshRenderer[] Hulls(Character c) =>
        c.GetComponentsInChildren<SkinnedMeshRenderer>().Where(r => r.name == "RevengeOutline").ToArray();

    /// <summary>
    /// ZDO keys are hashed with GetStableHashCode, so the same string always gives the same key.
    /// </summary>
    protected static void Set(ZDO zdo, string key, int value) => zdo.Set(key.GetStableHashCode(), value);

    public void Dispose()
    {
        Object.Destroy(m_loader);
        File.Delete(ConfigPath);
    }
}
