/*
 * Drives what the player sees and hears while a ghost. Begin plays the death and spawn effects,
 * outlines the killer and the ghost, adds the countdown status effect and builds a screen-edge
 * vignette. Tick is called repeatedly with the time left and an in-arena flag, and keeps the icon,
 * outlines, vignette and prompts in step. End removes what Begin added. Static fields hold one
 * status effect, one vignette and two Outline instances, so the class tracks a single ghost run at
 * a time. Separate helpers add the post-revive cooldown icon, a bonus-time popup and the win
 * effect.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RevengeDeath;

public static class GhostVisuals
{
    private static StatusEffect s_template;
    private static StatusEffect s_status;
    private static Image s_vignette;
    private static readonly Outline s_targetOutline = new Outline();
    private static readonly Outline s_ghostOutline = new Outline();
    /// <summary>
    /// Prefab names already warned about, so each missing effect is logged once rather than on
    /// every run.
    /// </summary>
    private static readonly HashSet<string> s_missingEffects = new HashSet<string>();
    public static Sprite TargetIcon;
    /// <summary>
    /// Time.time before which the "Return to your grave" prompt is not repeated; zero lets the
    /// first one show at once.
    /// </summary>
    private static float s_nextFarMessage;
    /// <summary>
    /// Set once the fading warning has been shown, so it appears once per run.
    /// </summary>
    private static bool s_tensionWarned;
    private static float s_pulsePhase;
    /// <summary>
    /// Runs from 0 (EdgeColor) to 1 (TensionColor) over 1.5 seconds, so the vignette colour eases
    /// rather than snaps.
    /// </summary>
    private static float s_tensionColorBlend;

    public static Color GhostGlowColor
    {
        get
        {
            // Alpha is forced to 1 after scaling, so only RGB reflects GhostGlow. With GhostGlow
            // at 0 the result equals Color.black, which Outline treats as no glow.
            Color c = Plugin.GhostOutlineColor.Value * Plugin.GhostGlow.Value;
            c.a = 1f;
            return c;
        }
    }

    public static void Begin(Player player, Character target, string targetName)
    {
        PlayDeathEffects(player);
        PlayEffect("vfx_ghost_spawn", player.transform.position);
        PlayEffect("sfx_ghost_alert", player.transform.position);

        // The killer gets a black glow, so Outline adds emission to it only when no hull could be
        // built.
        s_targetOutline.Apply(target, targetName, Plugin.KillerOutlineColor.Value, Plugin.KillerOutlineWidth.Value, Color.black);
        s_ghostOutline.Apply(player, "the ghost", Plugin.GhostOutlineColor.Value, Plugin.GhostOutlineWidth.Value, GhostGlowColor);

        AddStatusEffect(player, target, targetName);
        ShowVignette();
        player.Message(MessageHud.MessageType.Center, "Avenge your death");
        player.Message(MessageHud.MessageType.TopLeft, "Slay " + RevengeTarget.TheName + " to rise again");
        // Both prompts are reset here so each ghost run starts with a fresh far-away prompt and a
        // fresh fading warning.
        s_nextFarMessage = 0f;
        s_tensionWarned = false;
    }

    public static void End(Player player)
    {
        s_targetOutline.Remove();
        s_ghostOutline.Remove();
        // s_status is null if Begin never added the effect, and the player may already be gone at
        // shutdown.
        if (s_status != null && player != null)
        {
            player.GetSEMan().RemoveStatusEffect(s_status.NameHash(), true);
        }
        // Clearing these makes later Tick and UpdateVignette calls skip the status and vignette
        // steps.
        s_status = null;
        if (s_vignette != null)
        {
            Object.Destroy(s_vignette.gameObject);
        }
        s_vignette = null;
    }

    public static void Tick(Player player, float timeLeft, bool inArena)
    {
        float window = Plugin.TensionSeconds.Value;
        // Tension rises from 0 to 1 over the last TensionSeconds. With a window of 30 and 10 s
        // left it is 1 - 10/30 ≈ 0.67. A window of 0 or less, or more time left than the window,
        // gives 0.
        float tension = window > 0f && timeLeft < window ? 1f - timeLeft / window : 0f;

        if (s_status != null)
        {
            // The icon's elapsed time mirrors the ghost timer. With m_ttl 120 and 45 s left,
            // m_time is 75. The clamp keeps it at least 0.05 s short of m_ttl.
            s_status.m_time = Mathf.Clamp(s_status.m_ttl - timeLeft, 0f, s_status.m_ttl - 0.05f);
            // The icon flashes while the player is outside the arena or once tension has begun.
            s_status.m_flashIcon = !inArena || tension > 0f;
        }
        if (tension > 0f && !s_tensionWarned)
        {
            player.Message(MessageHud.MessageType.Center, "Your spirit is fading");
            s_tensionWarned = true;
        }

        s_targetOutline.Refresh(Plugin.KillerOutlineColor.Value, Plugin.KillerOutlineWidth.Value, Color.black);
        s_ghostOutline.Refresh(Plugin.GhostOutlineColor.Value, Plugin.GhostOutlineWidth.Value, GhostGlowColor);
        UpdateVignette(tension);

        // Outside the arena the prompt repeats at most every 4 seconds.
        if (!inArena && Time.time >= s_nextFarMessage)
        {
            player.Message(MessageHud.MessageType.Center, "Return to your grave");
            s_nextFarMessage = Time.time + 4f;
        }
    }

    public static void ShowBloodlust(Player player, float seconds)
    {
        if (player != null && DamageText.instance != null)
        {
            // Shows a floating "+Ns" above the player's head, with seconds rounded, for example
            // 4.6 becomes "+5s".
            DamageText.instance.ShowText(DamageText.TextType.Bonus, player.GetTopPoint() + Vector3.up * 0.3f,
                string.Format("+{0}s", Mathf.RoundToInt(seconds)), true);
        }
        if (s_status != null)
        {
            // Marking the countdown effect as new again draws attention to the timer after bonus
            // time is added.
            s_status.m_isNew = true;
        }
    }

    public static void PlayWin(Player player)
    {
        player.m_spawnEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, "Vengeance is yours");
    }

    private static void AddStatusEffect(Player player, Character target, string targetName)
    {
        // The template is built once and reused. Icon, duration and tooltip are overwritten on
        // every call, so each run uses the current target and GhostTimeout.
        if (s_template == null)
        {
            s_template = ScriptableObject.CreateInstance<StatusEffect>();
            s_template.name = "SE_RevengeDeath_Vengeance";
            s_template.m_name = "Vengeance";
        }
        TargetIcon = FindIcon(player, target);
        s_template.m_icon = TargetIcon;
        s_template.m_ttl = Plugin.GhostTimeout.Value;
        s_template.m_tooltip = RevengeTarget.TheNameCap + " took your life. Slay it before your spirit fades to rise again with your belongings.";
        // The effect returned by the SEMan is kept, because Tick and End work on that instance and
        // not on the template.
        s_status = player.GetSEMan().AddStatusEffect(s_template, true);
    }

    public static void ShowSpiritSpent(Player player, float seconds)
    {
        // No cooldown left means no icon.
        if (player == null || seconds <= 0f)
        {
            return;
        }
        if (s_spentTemplate == null)
        {
            s_spentTemplate = ScriptableObject.CreateInstance<StatusEffect>();
            s_spentTemplate.name = "SE_RevengeDeath_SpiritSpent";
            s_spentTemplate.m_name = "Spirit spent";
            s_spentTemplate.m_tooltip = "Your spirit has not yet recovered from its last return. If you fall before this fades, death will be final.";
        }
        // Prefers the Wisp item icon. Passing a null target skips the trophy search in FindIcon,
        // so the fallback is the tombstone loot icon or null.
        s_spentTemplate.m_icon = WispIcon() ?? FindIcon(player, null);
        s_spentTemplate.m_ttl = seconds;
        player.GetSEMan().AddStatusEffect(s_spentTemplate, true);
    }

    private static Sprite WispIcon()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Wisp") : null;
        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.GetIcon() : null;
    }

    private static StatusEffect s_spentTemplate;

    private static Sprite FindIcon(Player player, Character target)
    {
        // Icon preference: the first trophy in the target's drop table, then the player's
        // tombstone loot effect icon, otherwise null.
        CharacterDrop drop = target != null ? target.GetComponent<CharacterDrop>() : null;
        if (drop != null)
        {
            foreach (CharacterDrop.Drop entry in drop.m_drops)
            {
                ItemDrop item = entry.m_prefab != null ? entry.m_prefab.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    return item.m_itemData.GetIcon();
                }
            }
        }
        TombStone stone = player.m_tombstone != null ? player.m_tombstone.GetComponent<TombStone>() : null;
        if (stone != null && stone.m_lootStatusEffect != null)
        {
            return stone.m_lootStatusEffect.m_icon;
        }
        return null;
    }

    private static Sprite s_vignetteSprite;
    private static float s_vignetteReach = -1f;

    private static void ShowVignette()
    {
        Image damage = Hud.instance != null ? Hud.instance.m_damageScreen : null;
        if (damage == null)
        {
            return;
        }
        // A full-screen image stretched over the same parent as the damage overlay.
        GameObject go = new GameObject("RevengeGhostVignette", typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(damage.transform.parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        // Taking the damage screen's sibling index pushes that screen one place later, so the
        // vignette draws beneath the damage flash.
        rect.SetSiblingIndex(damage.transform.GetSiblingIndex());
        s_vignette = go.AddComponent<Image>();
        // Raycasts are off so the overlay does not catch UI clicks.
        s_vignette.raycastTarget = false;
        s_tensionColorBlend = 0f;
        // Gives the new image its sprite and starting colour straight away, with no tension.
        UpdateVignette(0f);
    }

    private static void UpdateVignette(float tension)
    {
        if (s_vignette == null)
        {
            return;
        }
        // Fetched every frame so a changed EdgeReach setting rebuilds the texture. An unchanged
        // one returns the cached sprite.
        s_vignette.sprite = GetVignetteSprite(Plugin.EdgeReach.Value);

        // The pulse speeds up from 1.5 to 8 radians per second as tension grows, and at full
        // tension its amplitude is at least 0.2.
        float speed = Mathf.Lerp(1.5f, 8f, tension);
        s_pulsePhase += Time.deltaTime * speed;
        float pulse = Mathf.Lerp(Plugin.EdgePulse.Value, Mathf.Max(Plugin.EdgePulse.Value, 0.2f), tension);
        float strength = Plugin.EdgeStrength.Value + 0.2f * tension;

        s_tensionColorBlend = Mathf.MoveTowards(s_tensionColorBlend, tension > 0f ? 1f : 0f, Time.deltaTime / 1.5f);
        Color color = Color.Lerp(Plugin.EdgeColor.Value, Plugin.TensionColor.Value, s_tensionColorBlend);
        // Alpha is strength plus a sine pulse, clamped to 0..1. With EdgeStrength 0.3, EdgePulse
        // 0.1 and no tension it swings between 0.2 and 0.4. An EdgeStrength of 0 or less hides the
        // vignette whatever the pulse or tension.
        color.a = Plugin.EdgeStrength.Value <= 0f
            ? 0f
            : Mathf.Clamp01(strength + pulse * Mathf.Sin(s_pulsePhase));
        s_vignette.color = color;
    }

    private static Sprite GetVignetteSprite(float reach)
    {
        // The sprite is rebuilt only when reach changes. The old texture and sprite are destroyed
        // first so they are not leaked.
        if (s_vignetteSprite != null && Mathf.Approximately(reach, s_vignetteReach))
        {
            return s_vignetteSprite;
        }
        if (s_vignetteSprite != null)
        {
            Object.Destroy(s_vignetteSprite.texture);
            Object.Destroy(s_vignetteSprite);
        }
        s_vignetteReach = reach;

        // d is the distance from the centre in -1..1 texture space, so edge midpoints are 1 and
        // corners about 1.41. Alpha is 0 inside end and 1 beyond start. At reach 0, end is 1.25
        // and start 1.6, so only the corners tint. At reach 0.5, end is 0.725 and start 1.425, so
        // an edge midpoint gets about 0.34.
        float end = Mathf.Lerp(1.25f, 0.2f, reach);
        float start = Mathf.Min(end + 0.7f, 1.6f);
        const int size = 256;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float nx = (x + 0.5f) / size * 2f - 1f;
                float ny = (y + 0.5f) / size * 2f - 1f;
                float d = Mathf.Sqrt(nx * nx + ny * ny);
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(end, start, d));
                // Pixels are white, so the tint comes entirely from the Image colour set in
                // UpdateVignette.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        s_vignetteSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        return s_vignetteSprite;
    }

    private static void PlayDeathEffects(Player player)
    {
        List<EffectList.EffectData> keep = new List<EffectList.EffectData>();
        foreach (EffectList.EffectData effect in player.m_deathEffects.m_effectPrefabs)
        {
            // Disabled and empty entries are also dropped, and the rest play attached to the
            // player's transform.
            if (!effect.m_enabled || effect.m_prefab == null || effect.m_prefab.GetComponent<Ragdoll>() != null)
            {
                continue; // do not spawn the player ragdoll
            }
            keep.Add(effect);
        }
        new EffectList { m_effectPrefabs = keep.ToArray() }.Create(
            player.transform.position, player.transform.rotation, player.transform);
    }

    private static void PlayEffect(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            // HashSet.Add returns true only the first time a name is added, which limits the
            // warning to once per name.
            if (s_missingEffects.Add(prefabName))
            {
                Plugin.Log.LogWarning("[RevengeDeath] Effect '" + prefabName + "' not found, skipping it");
            }
            return;
        }
        EffectList list = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };
        list.Create(position, Quaternion.identity);
    }
}
