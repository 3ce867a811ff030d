// Does the mod loader's and the game's part, and no more, against the stand-ins in stubs/: the
// loader adds the plugin to a GameObject, the game makes a player and a creature, the creature
// kills the player, the ghost kills the creature, and the loader unloads the plugin.
using RevengeDeath;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

StandIn.Start();
GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
ZNetScene.instance.m_prefabs.Add(StandIn.Prefab("vfx_ghost_spawn"));
ZNetScene.instance.m_prefabs.Add(StandIn.Prefab("sfx_ghost_alert"));

Player player = StandIn.NewPlayer("Astrid", new Vector3(0f, 32f, 0f));
ItemDrop.ItemData axe = StandIn.ItemData("Axe", ItemType.OneHandedWeapon);
player.GetInventory().AddItem(axe);
player.EquipItem(axe);
foreach (string item in new[] { "Wood", "Stone", "Resin" })
    player.GetInventory().AddItem(StandIn.ItemData(item));
player.OnSpawned();

Character greyling = StandIn.NewCreature("Greyling", new Vector3(3f, 32f, 0f), 40f, StandIn.Item("TrophyGreyling", ItemType.Trophy), 0.1f);
for (int i = 0; i < 4; i++) // the fourth hit is lethal
    StandIn.Hit(greyling, player, 30f);
StandIn.Run(2f);
StandIn.Hit(greyling, player, 10f);
while (greyling != null)
{
    StandIn.Hit(player, greyling, 15f);
    StandIn.Run(1f);
}
StandIn.Run(1f);
System.Console.WriteLine($"Player health: {player.GetHealth()} of {player.GetMaxHealth()}, items: {player.GetInventory().GetAllItems().Count}");
Object.Destroy(loader);
