/*
 * Rewards for revenge and grudge kills. AddTrophy guarantees one trophy in a loot list when the
 * dead creature bears the grudge mark or is the current revenge target. FindTrophy picks the
 * trophy prefab from a creature's drop table. GiveVengeful grants a timed damage bonus status
 * effect.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RevengeDeath;

public static class Spoils
{
    private static SE_Stats s_vengeful;

    public static void AddTrophy(CharacterDrop drop, List<KeyValuePair<GameObject, int>> list)
    {
        if (!Plugin.SpoilsTrophy.Value || drop == null || drop.m_character == null)
        {
            return;
        }
        var zdo = drop.m_character.m_nview != null ? drop.m_character.m_nview.GetZDO() : null;
        // A creature counts when its ZDO carries the grudge mark or it is the current revenge
        // target.
        bool significant = (zdo != null && zdo.GetBool(Grudge.MarkedKey)) || RevengeTarget.IsTarget(drop.m_character);
        if (!significant)
        {
            return;
        }
        GameObject trophy = FindTrophy(drop);
        if (trophy == null)
        {
            return;
        }
        // If the trophy is already in the list, it is not added a second time.
        foreach (var entry in list)
        {
            if (entry.Key == trophy)
            {
                return;
            }
        }
        list.Add(new KeyValuePair<GameObject, int>(trophy, 1));
        Plugin.Log.LogInfo("[RevengeDeath] Spoils: guaranteed " + trophy.name);
    }

    public static GameObject FindTrophy(CharacterDrop drop)
    {
        if (drop == null)
        {
            return null;
        }
        // Returns the first drop entry whose item is a trophy, or null if none is.
        foreach (var entry in drop.m_drops)
        {
            ItemDrop item = entry.m_prefab != null ? entry.m_prefab.GetComponent<ItemDrop>() : null;
            if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            {
                return entry.m_prefab;
            }
        }
        return null;
    }

    public static void GiveVengeful(Player player, Sprite icon)
    {
        float ttl = Plugin.VengefulDuration.Value;
        if (player == null || ttl <= 0f)
        {
            return;
        }
        // The effect is built once. Icon, duration and damage are reapplied on every call, so
        // changes to the settings apply on the next grant.
        if (s_vengeful == null)
        {
            s_vengeful = ScriptableObject.CreateInstance<SE_Stats>();
            s_vengeful.name = "SE_RevengeDeath_Vengeful";
            s_vengeful.m_name = "Vengeful";
            s_vengeful.m_tooltip = "The blood of your killer still burns in you.";
            s_vengeful.m_modifyAttackSkill = Skills.SkillType.All;
        }
        s_vengeful.m_icon = icon;
        s_vengeful.m_ttl = ttl;
        // The setting is a bonus fraction, so 0.25 gives a modifier of 1.25, applied to all attack
        // skills.
        s_vengeful.m_damageModifier = 1f + Plugin.VengefulDamage.Value;
        player.GetSEMan().AddStatusEffect(s_vengeful, true);
    }
}
