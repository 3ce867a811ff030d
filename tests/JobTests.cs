/*
 * Runs the plugin through the StandIn helpers, one test per job, and every test begins by calling
 * Start, sometimes with settings text. Most then call Die so that the player m_me is killed by the
 * creature m_boar, advance the clock with StandIn.Run or StandIn.Step, and deal damage with
 * StandIn.Hit. Results are read back from GhostState, health, inventories, status effects, ZDO
 * values, AI fields and the captured Log text, whose tagged lines such as [Center] and [TopLeft]
 * carry the player messages.
 */
using System.Globalization;
using System.Linq;
using HarmonyLib;
using RevengeDeath;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One test for each job in shared/JOBS.md, in its order.</summary>
public class JobTests : PluginTest
{
    private static void OtherModPostfix() { }

    [Fact]
    public void Load_binds_settings_runs_each_frame_and_unloads_only_its_own_patches()
    {
        // The settings text gives GhostTimeout 77, ReviveHealth 5 and a TensionColor whose last
        // byte 0x80 is the alpha, 128/255. ReviveHealth reads back as 1, so 5 is expected to be
        // held to at most 1. LeashRadius is absent from the text and keeps 30.
        Start("[General]\nGhostTimeout = 77\nReviveHealth = 5\n[Visuals - Screen edge]\nTensionColor = FF000080\n");
        Assert.Contains("[Info   :The Vengeance System] [RevengeDeath] loaded", Log);
        Assert.Equal(1f, Plugin.ReviveHealth.Value);
        Assert.Equal(new Color(1f, 0f, 0f, 128 / 255f), Plugin.TensionColor.Value);
        Assert.Equal(30f, Plugin.LeashRadius.Value);
        // A postfix on Character.Heal under another Harmony id lets the unload step check that
        // patches from other mods survive.
        var heal = AccessTools.Method(typeof(Character), "Heal");
        var other = new Harmony("other.mod");
        other.Patch(heal, postfix: new HarmonyMethod(typeof(JobTests), nameof(OtherModPostfix)));

        // With GhostTimeout 77, one second of frames leaves 76 seconds, checked to three decimals.
        Die();
        StandIn.Run(1f);
        Assert.Equal(76f, GhostState.TimeLeft, 3);

        // Destroying the loader object unloads the plugin: the ghost episode ends, Heal keeps only
        // the other mod's patch, and no patched method is left with Plugin.Guid among its owners.
        Object.Destroy(m_loader);
        Assert.False(GhostState.Active);
        Assert.Equal(new[] { "other.mod" }, Harmony.GetPatchInfo(heal).Owners);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        // The other mod's patch is removed here so that it does not reach later tests.
        other.UnpatchAll("other.mod");
    }

    [Fact]
    public void Death_by_a_creature_makes_a_ghost_that_keeps_its_gear()
    {
        Start();
        // Die is expected to make m_boar the killer, and the player then stands as a ghost rather
        // than dead, with 50 health and the default 120-second timer.
        Die();
        Assert.True(GhostState.IsGhost(m_me));
        Assert.False(m_me.IsDead());
        // Only the Axe stays on the ghost, while Wood and Stone are moved into the tombstone.
        Assert.Equal(new[] { "Axe" }, Names(m_me.GetInventory()));
        Assert.Equal(new[] { "Wood", "Stone" }, Names(Grave(GhostState.Tombstone.GetComponent<TombStone>())));
        Assert.Equal(50f, m_me.GetHealth());
        Assert.Equal(120f, GhostState.TimeLeft);
        // The fight is marked in the player's ZDO under a stable hash of RevengeDeath_Fight, and
        // the killer's ZDOID is stored under RevengeDeath_Killer.
        ZDO zdo = m_me.m_nview.GetZDO();
        Assert.NotEqual(0, zdo.GetInt("RevengeDeath_Fight".GetStableHashCode()));
        Assert.Equal(m_boar.GetZDOID(), zdo.GetZDOID(ZDO.GetHashZDOID("RevengeDeath_Killer")));
        Assert.Contains("[Center] Avenge your death", Log);
        Assert.Contains("[TopLeft] Slay the Boar to rise again", Log);
    }

    [Theory]
    [InlineData("disabled", false)]
    [InlineData("no last hit", false)]
    [InlineData("no attacker", false)]
    [InlineData("player", false)]
    [InlineData("tame", false)]
    [InlineData("killer dead", false)]
    [InlineData("boss", false)]
    [InlineData("boss allowed", true)]
    [InlineData("at sea", false)]
    [InlineData("sea allowed", true)]
    [InlineData("shallow water", true)]
    [InlineData("spirit spent", false)]
    public void Death_is_rejected_in_each_case_and_is_then_a_normal_death(string reason, bool ghost)
    {
        // Each reason names one thing that blocks a ghost. Boss allowed and sea allowed switch
        // their block off in the settings, so a ghost is expected for them.
        Start(reason switch
        {
            "disabled" => "[General]\nEnabled = false",
            "boss allowed" => "[General]\nAllowBosses = true",
            "sea allowed" => "[General]\nSkipAtSea = false",
            _ => ""
        });
        // A second player, made through client 7, deals the hit only in the player case.
        Player other = StandIn.FromClient(7, () => StandIn.NewPlayer("Other", Vector3.one));
        m_boar.m_tamed = reason == "tame";
        m_boar.m_boss = reason.StartsWith("boss");
        // Ground height picks the water case. 26 is shallow and still allows a ghost, 25.9 is sea
        // for at sea and sea allowed, and 32 is dry land for the rest, so the sea cut-off lies
        // between 25.9 and 26.
        ZoneSystem.instance.m_groundHeight = reason == "shallow water" ? 26f : reason.Contains("sea") ? 25.9f : 32f;
        if (reason == "spirit spent")
            m_me.m_customData["RevengeDeath_SpiritSpentUntil"] = "100";
        if (reason == "killer dead")
            m_boar.SetHealth(0f);

        // There are three ways to die: health set straight to 0 with no hit, a 1000-point hit with
        // no attacker, or a 1000-point hit from the other player or the boar.
        if (reason == "no last hit")
        {
            m_me.SetHealth(0f);
            StandIn.Step();
        }
        else if (reason == "no attacker")
            m_me.Damage(new HitData { m_damage = 1000f });
        else
            StandIn.Hit(reason == "player" ? other : m_boar, m_me, 1000f);

        // In every case exactly one of ghost or death holds, and each of the sea and spirit
        // messages appears only for its own reason.
        Assert.Equal(ghost, GhostState.Active);
        Assert.Equal(!ghost, m_me.IsDead());
        Assert.Equal(reason == "at sea", Log.Contains("[TopLeft] The sea claims your spirit"));
        Assert.Equal(reason == "spirit spent", Log.Contains("[TopLeft] Your spirit is too weak to linger"));
    }

    [Fact]
    public void Ghost_timer_runs_down_gains_bloodlust_and_ends_in_a_normal_death()
    {
        Start();
        Die();
        // Ten seconds take the timer from 120 to 110. A 1-point hit by the ghost on its killer
        // then adds 5 seconds, giving 115 and a +5s bonus line.
        StandIn.Run(10f);
        Assert.Equal(110f, GhostState.TimeLeft, 2);
        StandIn.Hit(m_me, m_boar, 1f);
        Assert.Equal(115f, GhostState.TimeLeft, 2);
        Assert.Contains("[Bonus] +5s", Log);

        TombStone grave = GhostState.Tombstone.GetComponent<TombStone>();
        // 116 seconds outrun the 115 left, so the spirit fades and the player dies. The Axe the
        // ghost kept then joins Wood and Stone in the grave that was read before the timer ran
        // out.
        StandIn.Run(116f, 1f);
        Assert.Contains("[Center] Your spirit fades", Log);
        Assert.True(m_me.IsDead());
        Assert.Empty(m_me.GetInventory().GetAllItems());
        Assert.Equal(new[] { "Wood", "Stone", "Axe" }, Names(Grave(grave)));
    }

    [Fact]
    public void Killing_the_killer_revives_the_player_at_the_grave_with_its_belongings()
    {
        Start();
        Die();
        // The ghost is moved off the grave and takes 30 damage before it kills the boar. The
        // revive must therefore move the player back to the grave at the origin and set health to
        // 50, not leave it at 20.
        m_me.transform.position = new Vector3(10f, 0f, 0f);
        StandIn.Hit(m_boar, m_me, 30f);
        StandIn.Hit(m_me, m_boar, 1000f);
        StandIn.Step();

        Assert.False(GhostState.Active);
        Assert.Equal(Vector3.zero, m_me.transform.position);
        Assert.Equal(50f, m_me.GetHealth());
        Assert.Equal(new[] { "Axe", "Wood", "Stone" }, Names(m_me.GetInventory()));
        // The cooldown is stored as invariant-culture text and must parse to a value from 300 to
        // 301. Vengeful then grants 1.2 damage for 60 seconds with the boar's trophy as its icon.
        Assert.InRange(double.Parse(m_me.m_customData["RevengeDeath_SpiritSpentUntil"], CultureInfo.InvariantCulture), 300d, 301d);
        Assert.Equal("tombstone", Effect<StatusEffect>(m_me, "Spirit spent").m_icon.name);
        SE_Stats vengeful = Effect<SE_Stats>(m_me, "Vengeful");
        Assert.Equal(1.2f, vengeful.m_damageModifier);
        Assert.Equal(60f, vengeful.m_ttl);
        Assert.Equal("TrophyBoar", vengeful.m_icon.name);
        Assert.NotNull(GameObject.Find("vfx_spawn"));
        Assert.Contains("[Center] Vengeance is yours", Log);
    }

    [Theory]
    [InlineData("ghost killed", "")]
    [InlineData("killer despawned", "[Center] The Boar has escaped")]
    [InlineData("killer out of reach", "[Center] The Boar has escaped")]
    [InlineData("logout", "")]
    public void A_lost_fight_graves_the_kept_gear_and_the_player_dies(string how, string message)
    {
        Start();
        if (how == "killer out of reach")
        {
            // In this case a new boar at x = 3 is made through client 7 and replaces m_boar before
            // the death.
            StandIn.FromClient(7, () => StandIn.NewPlayer("Other", new Vector3(90f, 0f, 0f)));
            m_boar = StandIn.FromClient(7, () => StandIn.NewCreature("Boar", new Vector3(3f, 0f, 0f)));
        }
        Die();
        StandIn.Step();
        TombStone grave = GhostState.Tombstone.GetComponent<TombStone>();
        // There are four ways to lose: the boar kills the ghost, the boar is destroyed, the boar
        // moves to x = 61, or the game shuts down as on logout. One step then lets the plugin
        // react.
        if (how == "ghost killed")
            StandIn.Hit(m_boar, m_me, 1000f);
        else if (how == "killer despawned")
            Object.Destroy(m_boar.gameObject);
        else if (how == "killer out of reach")
            m_boar.transform.position = new Vector3(61f, 0f, 0f);
        else
            Game.instance.Shutdown();
        StandIn.Step();

        Assert.False(GhostState.Active);
        Assert.True(m_me.IsDead());
        // In every case the kept Axe ends up in the grave recorded before the loss.
        Assert.Contains("Axe", Names(Grave(grave)));
        Assert.Contains(message, Log);
    }

    [Fact]
    public void The_killer_is_leashed_to_the_grave_and_targets_the_ghost_in_the_arena()
    {
        Start();
        MonsterAI ai = (MonsterAI)m_boar.GetBaseAI();
        Vector3 home = ai.m_spawnPoint;
        Die();
        StandIn.Step();
        // During the fight the boar's spawn point is the grave at the origin, and the boar targets
        // the ghost while alerted.
        Assert.Equal(Vector3.zero, ai.m_spawnPoint);
        Assert.Same(m_me, ai.m_targetCreature);
        Assert.True(ai.IsAlerted());

        // At x = 31 the ghost is past the 30-unit leash radius, so the boar drops it as a target.
        m_me.transform.position = new Vector3(31f, 0f, 0f);
        StandIn.Step();
        Assert.Null(ai.m_targetCreature);
        // A boar at x = 46 is back on the grave at the origin after one step, and a despawn
        // request during the fight leaves it alive.
        m_boar.transform.position = new Vector3(46f, 0f, 0f);
        StandIn.Step();
        Assert.Equal(Vector3.zero, m_boar.transform.position);
        ai.MoveAwayAndDespawn(0.1f, true);
        Assert.True(m_boar != null);

        Game.instance.Shutdown();
        // Shutting down restores the spawn point saved at the start of the test.
        Assert.Equal(home, ai.m_spawnPoint);
    }

    [Fact]
    public void A_won_fight_names_levels_and_heals_the_killer_until_it_falls()
    {
        Start();
        Die();
        // When the boar kills the ghost it gains a "Boar the" title, rises to level 2 with 200
        // health, and counts one grudge win in its ZDO.
        StandIn.Hit(m_boar, m_me, 1000f);
        string name = m_boar.GetHoverName();
        Assert.StartsWith("Boar the ", name);
        Assert.Equal(2, m_boar.GetLevel());
        Assert.Equal(200f, m_boar.GetHealth());
        Assert.Equal(1, m_boar.m_nview.GetZDO().GetInt("RevengeDeath_GrudgeWins".GetStableHashCode()));
        Assert.Contains($"[TopLeft] {name} grows stronger", Log);

        // A new player at x = 40 dies to the same boar. The boar's title is now shown in colour
        // ff4040 and named in the objective, and killing it settles the grudge.
        m_me = StandIn.NewPlayer("Astrid", new Vector3(40f, 0f, 0f));
        Die();
        Assert.Equal($"<color=#ff4040>{name}</color>", m_boar.GetHoverName());
        Assert.Contains($"[TopLeft] Slay {name} to rise again", Log);
        StandIn.Hit(m_me, m_boar, 1000f);
        Assert.Contains($"[TopLeft] {name} has fallen. The grudge is settled", Log);
    }

    [Fact]
    public void The_killer_and_a_grudge_creature_always_drop_their_trophy()
    {
        Start();
        CharacterDrop drop = m_boar.GetComponent<CharacterDrop>();
        // The boar's drop list is normally empty. As the killer, and again after it has won, it
        // holds only the trophy.
        Assert.Empty(drop.GenerateDropList());
        Die();
        Assert.Equal(m_trophy, drop.GenerateDropList().Single().Key);
        StandIn.Hit(m_boar, m_me, 1000f);
        Assert.False(GhostState.Active);
        Assert.Equal(m_trophy, drop.GenerateDropList().Single().Key);
    }

    [Fact]
    public void A_ghost_cannot_heal_pick_up_loot_or_travel_and_fights_only_its_foes()
    {
        Start();
        Player other = StandIn.FromClient(7, () => StandIn.NewPlayer("Other", Vector3.one));
        Character wolf = StandIn.NewCreature("Wolf", new Vector3(5f, 0f, 0f));
        GameObject stick = Object.Instantiate(StandIn.Item("Stick", ItemDrop.ItemData.ItemType.Material), Vector3.one, Quaternion.identity);
        Die();
        StandIn.Step();

        // The 30 points of healing must not land; health is still 50 at the check after the
        // blocked hits below.
        m_me.Heal(30f);
        Assert.False(m_me.Pickup(stick));
        Assert.Equal(Vector3.one, stick.transform.position);
        Assert.False(GhostState.Tombstone.GetComponent<TombStone>().Interact(m_me, false, false));
        Assert.False(m_me.TeleportTo(new Vector3(500f, 0f, 0f), Quaternion.identity, true));
        Assert.Equal(Vector3.zero, m_me.transform.position);
        Assert.Contains("[Center] A spirit cannot carry anything", Log);
        Assert.Contains("[Center] A spirit cannot travel", Log);
        // Hits between the ghost and the other player are blocked both ways, as is the wolf's hit,
        // so health stays at 50 and 100.
        StandIn.Hit(other, m_me, 10f);
        StandIn.Hit(m_me, other, 10f);
        StandIn.Hit(wolf, m_me, 10f);
        Assert.Equal(50f, m_me.GetHealth());
        Assert.Equal(100f, other.GetHealth());

        // Hitting the wolf makes it a foe, so after one step its 10 damage lands (50 to 40). The
        // boar's hit on the ghost at x = -31, outside the 30-unit arena, does nothing, and at the
        // origin it brings health to 30.
        StandIn.Hit(m_me, wolf, 1f);
        StandIn.Step();
        StandIn.Hit(wolf, m_me, 10f);
        m_me.transform.position = new Vector3(-31f, 0f, 0f);
        StandIn.Hit(m_boar, m_me, 10f);
        Assert.Equal(40f, m_me.GetHealth());
        m_me.transform.position = Vector3.zero;
        StandIn.Hit(m_boar, m_me, 10f);
        Assert.Equal(30f, m_me.GetHealth());
    }

    [Fact]
    public void Bystanders_are_sent_away_and_stay_calm_until_hit_or_the_grace_ends()
    {
        Start();
        Character wolf = StandIn.NewCreature("Wolf", new Vector3(10f, 0f, 0f));
        Character fox = StandIn.NewCreature("Fox", new Vector3(0f, 0f, -20f));
        Die();
        StandIn.Step();
        // Both bystanders get spawn points pushed out to 40 units from the grave along their own
        // direction: the wolf from x = 10 to 40, the fox from z = -20 to -40. Until hit, they stay
        // calm toward the ghost.
        Assert.Equal(new Vector3(40f, 0f, 0f), wolf.GetBaseAI().m_spawnPoint);
        Assert.Equal(new Vector3(0f, 0f, -40f), fox.GetBaseAI().m_spawnPoint);
        Assert.False(BaseAI.IsEnemy(wolf, m_me));
        StandIn.Hit(m_me, wolf, 1f);
        StandIn.Step();
        Assert.True(BaseAI.IsEnemy(wolf, m_me));

        // After the revive the fox stays calm and away for 29 seconds. By 30.5 seconds it is
        // hostile again and its spawn point is back home. The wolf was already provoked and stays
        // hostile.
        StandIn.Hit(m_me, m_boar, 1000f);
        StandIn.Run(29f);
        Assert.False(BaseAI.IsEnemy(fox, m_me));
        Assert.True(BaseAI.IsEnemy(wolf, m_me));
        Assert.Equal(new Vector3(0f, 0f, -40f), fox.GetBaseAI().m_spawnPoint);
        StandIn.Run(1.5f);
        Assert.True(BaseAI.IsEnemy(fox, m_me));
        Assert.Equal(new Vector3(0f, 0f, -20f), fox.GetBaseAI().m_spawnPoint);
    }

    [Fact]
    public void The_killers_bar_shows_far_off_and_does_not_fade()
    {
        Start();
        Die();
        // With the boar 40 units away after six seconds, its health bar must still be listed with
        // a hover timer under 0.5. IsEnemy, with the ghost first and the boar second, must be
        // false.
        m_boar.transform.position = new Vector3(40f, 0f, 0f);
        StandIn.Run(6f);
        Assert.True(EnemyHud.instance.m_huds.TryGetValue(m_boar, out EnemyHud.HudData bar));
        Assert.True(bar.m_hoverTimer < 0.5f);
        Assert.False(BaseAI.IsEnemy(m_me, m_boar));
    }

    [Fact]
    public void A_ghost_episode_shows_outlines_glow_vignette_status_and_effects_and_clears_them()
    {
        Start();
        Die();
        SkinnedMeshRenderer body = m_boar.GetComponentInChildren<SkinnedMeshRenderer>();
        // The boar's hull mesh is its body pushed out along the normals by 0.015, checked on the
        // first vertex to within 1e-5.
        Vector3 pushed = body.sharedMesh.vertices[0] + body.sharedMesh.normals[0] * 0.015f;
        Assert.True(Vector3.Distance(pushed, Hulls(m_boar).Single().sharedMesh.vertices[0]) < 1e-5f);
        Assert.Single(Hulls(m_me));
        Assert.NotEmpty(MaterialMan.instance.m_overrides[m_me.gameObject]);
        // The vignette ignores raycasts, shares the damage screen's parent and sits one sibling
        // index before it.
        Image vignette = GameObject.Find("RevengeGhostVignette").GetComponent<Image>();
        Image damage = Hud.instance.m_damageScreen;
        Assert.False(vignette.raycastTarget);
        Assert.Same(damage.transform.parent, vignette.transform.parent);
        Assert.Equal(vignette.transform.GetSiblingIndex() + 1, damage.transform.GetSiblingIndex());
        // Read as 256 pixels wide, index 128 * 256 + 128 is the middle pixel, which must be fully
        // transparent. Corner pixel 0 must have alpha above 100.
        Color32[] pixels = vignette.sprite.texture.GetPixels32();
        Assert.Equal(0, pixels[128 * 256 + 128].a);
        Assert.True(pixels[0].a > 100);
        Assert.Equal("TrophyBoar", Effect<StatusEffect>(m_me, "Vengeance").m_icon.name);
        Assert.NotNull(GameObject.Find("vfx_player_death"));
        Assert.Empty(Object.FindObjectsOfType<Ragdoll>());
        // The missing sfx_ghost_alert effect must be reported exactly once in the full log.
        Assert.Equal(1, Count(AllLog, "Effect 'sfx_ghost_alert' not found"));

        // The boar's killing blow ends the episode, and hulls, overrides, vignette and the
        // Vengeance status must all be gone.
        StandIn.Hit(m_boar, m_me, 1000f);
        Assert.Empty(Hulls(m_boar));
        Assert.Empty(Hulls(m_me));
        Assert.Empty(MaterialMan.instance.m_overrides[m_me.gameObject]);
        Assert.Null(GameObject.Find("RevengeGhostVignette"));
        Assert.Null(Effect<StatusEffect>(m_me, "Vengeance"));
    }

    [Theory]
    [InlineData("100", 100f)]
    [InlineData("301", 0f)]
    public void A_running_cooldown_shows_its_icon_again_on_spawn(string until, float shown)
    {
        Start();
        m_me.m_customData["RevengeDeath_SpiritSpentUntil"] = until;
        m_me.OnSpawned();
        // A stored 100 brings back the Spirit spent icon with a ttl of 100, and 301 shows none. A
        // missing status reads as 0 through the null-conditional fallback.
        Assert.Equal(shown, Effect<StatusEffect>(m_me, "Spirit spent")?.m_ttl ?? 0f);
    }
}
