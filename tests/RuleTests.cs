/*
 * Each test calls Start, sometimes with config text, then uses Die, StandIn.Hit, Step and Run to
 * act out a death, a ghost fight and its end. The tests then check GhostState, inventories,
 * graves, health, hover names, renderers and the captured Log. Each test covers one rule: what a
 * takeover keeps and graves, how much time bloodlust adds, what a win or loss leaves behind,
 * grudge levels, drop lists, creature id matching, outlines for other ghosts, hull geometry, and
 * the warnings near the end of a fight. The expected numbers come from the base fixture: the
 * player at the origin, the boar 3 m away with 100 health, and config values given inline.
 */
using System.Collections.Generic;
using System.Linq;
using RevengeDeath;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : PluginTest
{
    [Theory]
    [InlineData("nothing to grave", "Axe", false, 50f)]
    [InlineData("graves off", "Axe,Wood,Stone", false, 50f)]
    [InlineData("only equipped kept", "Axe", false, 50f)]
    [InlineData("hands hidden", "Axe", true, 50f)]
    [InlineData("ghost health above max", "Axe", true, 100f)]
    public void The_takeover_graves_only_what_is_left_and_caps_ghost_health(string setup, string kept, bool grave, float health)
    {
        // Only the last case sets GhostHealth to 200. Its expected health of 100 shows the
        // configured value is capped, while the other cases expect 50.
        Start(setup == "ghost health above max" ? "[General]\nGhostHealth = 200" : "");
        if (setup == "nothing to grave")
            m_me.GetInventory().GetAllItems().RemoveAll(item => !item.m_equipped);
        if (setup == "graves off")
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathsDontDropGrave);
        if (setup == "only equipped kept")
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.KeepOnlyEquipOnDeath);
        if (setup == "hands hidden")
            m_me.HideHandItems();
        Die();
        Assert.True(GhostState.Active);
        Assert.Equal(kept, string.Join(",", Names(m_me.GetInventory())));
        Assert.Equal(grave, GhostState.Tombstone != null);
        Assert.Equal(health, m_me.GetHealth());
    }

    [Fact]
    public void Bloodlust_never_passes_the_timeout_and_counts_only_inside_the_arena()
    {
        Start("[General]\nBloodlustSeconds = 10");
        Die();
        StandIn.Run(3f);
        StandIn.Hit(m_me, m_boar, 1f);
        // Three seconds in, a hit logs a +3s bonus, yet TimeLeft reads 120. So the bonus cannot
        // raise the time above that value.
        Assert.Equal(120f, GhostState.TimeLeft);
        Assert.Contains("[Bonus] +3s", Log);
        StandIn.Run(0.3f);
        StandIn.Hit(m_me, m_boar, 1f);
        // A second hit only 0.3 s later must not log another bonus.
        Assert.Equal(1, Count(Log, "[Bonus]"));

        StandIn.Run(20f);
        // At x = 31 the player is outside the arena, so this hit must add no time.
        m_me.transform.position = new Vector3(31f, 0f, 0f);
        StandIn.Hit(m_me, m_boar, 1f);
        Assert.Equal(100f, GhostState.TimeLeft, 2);
    }

    [Fact]
    public void A_win_never_lowers_health_nor_moves_a_player_near_the_grave()
    {
        // With ReviveHealth 0.3, the winner still has the 50 health it had as a ghost. So a revive
        // value lower than the current health does not lower it.
        Start("[General]\nReviveHealth = 0.3");
        Die();
        m_me.transform.position = new Vector3(2f, 0f, 1f);
        StandIn.Hit(m_me, m_boar, 1000f);
        StandIn.Step();
        Assert.Equal(50f, m_me.GetHealth());
        Assert.Equal(new Vector3(2f, 0f, 1f), m_me.transform.position);
    }

    [Fact]
    public void Kept_gear_that_does_not_fit_the_grave_stays_for_a_second_grave()
    {
        Start();
        for (int i = 0; i < 6; i++)
            m_me.GetInventory().AddItem(StandIn.ItemData("Resin"));
        Die();
        TombStone first = GhostState.Tombstone.GetComponent<TombStone>();
        // The ghost dies again. The axe it still held goes into a second tombstone, separate from
        // the first.
        StandIn.Hit(m_boar, m_me, 1000f);
        Assert.DoesNotContain("Axe", Names(Grave(first)));
        TombStone second = Object.FindObjectsOfType<TombStone>().Single(t => t != first);
        Assert.Equal(new[] { "Axe" }, Names(Grave(second)));
    }

    [Fact]
    public void A_grudge_keeps_its_name_stops_at_the_star_cap_and_spares_bosses()
    {
        // GrudgeMaxStars = 1 caps the boar at level 2, which is one star. AllowBosses is on here,
        // yet the test still expects the boss to be left unchanged.
        Start("[General]\nAllowBosses = true\n[Grudge and Spoils]\nGrudgeMaxStars = 1");
        Die();
        StandIn.Hit(m_boar, m_me, 1000f);
        string name = m_boar.GetHoverName();
        // The boar has won, so a new player replaces m_me for the second death.
        m_me = StandIn.NewPlayer("Astrid", Vector3.zero);
        Die();
        StandIn.Hit(m_boar, m_me, 1000f);
        Assert.Equal(name, m_boar.GetHoverName());
        Assert.Equal(2, m_boar.GetLevel());
        // The second win keeps the grudge name and level, and the player is told the creature
        // remembers them.
        Assert.Contains($"[TopLeft] {name} remembers you", Log);

        Character boss = StandIn.NewCreature("Troll", new Vector3(3f, 0f, 0f));
        boss.m_boss = true;
        m_me = StandIn.NewPlayer("Astrid", Vector3.zero);
        StandIn.Hit(boss, m_me, 1000f);
        // Two boss kills end with no active ghost, and the boss keeps its name and level 1.
        StandIn.Hit(boss, m_me, 1000f);
        Assert.False(GhostState.Active);
        Assert.Equal("Troll", boss.GetHoverName());
        Assert.Equal(1, boss.GetLevel());
    }

    [Fact]
    public void A_trophy_already_dropped_is_not_listed_twice()
    {
        Start();
        // With chance 1 the trophy drops by the normal route. The drop list must still contain it
        // only once.
        m_boar.GetComponent<CharacterDrop>().m_drops[0].m_chance = 1f;
        Die();
        Assert.Single(m_boar.GetComponent<CharacterDrop>().GenerateDropList());
    }

    [Fact]
    public void A_provoked_creature_is_matched_by_its_whole_id()
    {
        Start();
        // Client ids 112 and 12 share the digits "12", so matching on part of an id could confuse
        // the wolf and the fox.
        Character wolf = StandIn.FromClient(112, () => StandIn.NewCreature("Wolf", new Vector3(5f, 0f, 0f)));
        Character fox = StandIn.FromClient(12, () => StandIn.NewCreature("Fox", new Vector3(5f, 0f, 0f)));
        Die();
        StandIn.Hit(m_me, wolf, 1f);
        StandIn.Hit(m_me, fox, 1f);
        StandIn.Step();
        StandIn.Hit(fox, m_me, 10f);
        // The fox's 10 damage takes the ghost from 50 to 40.
        Assert.Equal(40f, m_me.GetHealth());
    }

    [Fact]
    public void A_lost_fight_sends_bystanders_home_at_once()
    {
        Start();
        Character wolf = StandIn.NewCreature("Wolf", new Vector3(10f, 0f, 0f));
        Die();
        StandIn.Step();
        StandIn.Hit(m_boar, m_me, 1000f);
        StandIn.Step();
        // After the loss, the wolf's spawn point is its own position again and it is hostile to
        // the player again.
        Assert.Equal(new Vector3(10f, 0f, 0f), wolf.GetBaseAI().m_spawnPoint);
        Assert.True(BaseAI.IsEnemy(wolf, m_me));
    }

    [Fact]
    public void Another_players_ghost_is_outlined_and_announced_within_100_m_until_its_fight_ends()
    {
        Start();
        Player near = StandIn.FromClient(7, () => StandIn.NewPlayer("Sigrun", new Vector3(20f, 0f, 0f)));
        Player far = StandIn.FromClient(8, () => StandIn.NewPlayer("Ulf", new Vector3(150f, 0f, 0f)));
        // Any nonzero fight value marks a player as a fighting ghost. Both players get a hull, but
        // only Sigrun, 20 m away, is announced, and Ulf at 150 m is not.
        Set(near.m_nview.GetZDO(), "RevengeDeath_Fight", 5);
        Set(far.m_nview.GetZDO(), "RevengeDeath_Fight", 6);
        StandIn.Step();
        Assert.Single(Hulls(near));
        Assert.Single(Hulls(far));
        Assert.Contains("[Center] Sigrun seeks vengeance", Log);
        Assert.DoesNotContain("Ulf seeks vengeance", Log);

        // Setting the value back to 0 ends the fight. The hull and the material overrides are both
        // removed on the next step.
        Set(near.m_nview.GetZDO(), "RevengeDeath_Fight", 0);
        StandIn.Step();
        Assert.Empty(Hulls(near));
        Assert.Empty(MaterialMan.instance.m_overrides[near.gameObject]);
    }

    [Theory]
    [InlineData("scaled", 0.0075f, 1)]
    [InlineData("far LOD", 0.015f, 1)]
    [InlineData("unreadable", 0f, 0)]
    public void Hulls_push_out_by_width_in_mesh_space_and_fall_back_to_a_glow(string body, float offset, int hulls)
    {
        Start();
        SkinnedMeshRenderer source = m_boar.GetComponentInChildren<SkinnedMeshRenderer>();
        if (body == "scaled")
            source.transform.localScale = new Vector3(2f, 2f, 2f);
        if (body == "unreadable")
            source.sharedMesh.isReadable = false;
        if (body == "far LOD")
        {
            SkinnedMeshRenderer far = new GameObject("Far").AddComponent<SkinnedMeshRenderer>();
            far.sharedMesh = source.sharedMesh;
            far.transform.SetParent(m_boar.transform);
            // Two LOD levels share one mesh, and the test still expects exactly one hull.
            m_boar.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { source }), new LOD(0.1f, new Renderer[] { far }) });
        }
        Die();
        Assert.Equal(hulls, Hulls(m_boar).Length);
        if (hulls > 0)
        {
            // Offset is measured on the first vertex, between the hull mesh and the source mesh.
            Vector3 moved = Hulls(m_boar)[0].sharedMesh.vertices[0] - source.sharedMesh.vertices[0];
            Assert.Equal(offset, moved.magnitude, 5);
        }
        Assert.Equal(hulls == 0, MaterialMan.instance.m_overrides.ContainsKey(m_boar.gameObject));
    }

    [Fact]
    public void Out_of_the_arena_and_in_the_last_seconds_the_ghost_is_warned_and_the_edge_turns_red()
    {
        Start();
        Die();
        // At x = 31, five seconds outside the arena log the return warning twice and make the
        // status icon flash.
        m_me.transform.position = new Vector3(31f, 0f, 0f);
        StandIn.Run(5f);
        Assert.Equal(2, Count(Log, "[Center] Return to your grave"));
        Assert.True(Effect<StatusEffect>(m_me, "Vengeance").m_flashIcon);
        // Back at the grave, the flashing stops and no fading warning has appeared yet.
        m_me.transform.position = Vector3.zero;
        StandIn.Step();
        Assert.False(Effect<StatusEffect>(m_me, "Vengeance").m_flashIcon);
        Assert.DoesNotContain("Your spirit is fading", Log);

        // After about 110 more seconds in 1 s steps, the fight is in its last seconds. The fading
        // warning appears once, the icon flashes, and the vignette edge turns red.
        StandIn.Run(110f, 1f);
        Assert.Equal(1, Count(Log, "[Center] Your spirit is fading"));
        Assert.True(Effect<StatusEffect>(m_me, "Vengeance").m_flashIcon);
        Color edge = GameObject.Find("RevengeGhostVignette").GetComponent<UnityEngine.UI.Image>().color;
        Assert.Equal(0.85f, edge.r, 4);
        Assert.Equal(0.1f, edge.g, 4);
    }
}
