using RunescapeMagicValheim;
using UnityEngine;

namespace Example
{
    // The host's part: starts the game stand-in as the game starts, loads the plugin as BepInEx
    // does (a GameObject, AddComponent) and spawns the local player.
    public static class GameHost
    {
        public static RunescapeMagicPlugin Plugin { get; private set; }

        public static Player Start()
        {
            Engine.Reset();
            GameObject loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<SeedBed.Plugin>();
            Plugin = loader.AddComponent<RunescapeMagicPlugin>();

            GameObject main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            new ZRoutedRpc(false);
            main.AddComponent<ZoneSystem>();
            // The terrain: flat ground whose top is the zone system's ground height, so a spell aimed
            // at the ground lands there.
            GameObject ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 10f, 2000f);
            ground.transform.position = new Vector3(0f, ZoneSystem.instance.m_groundHeight - 5f, 0f);
            main.AddComponent<DamageText>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<Game>();
            new GameObject("Hud").AddComponent<Hud>();
            new GameObject("GameCamera").AddComponent<GameCamera>();

            Player player = SpawnPlayer("Викинг", Vector3.zero);
            // The cast cooldown counts from time 0, so the world runs a moment before play starts.
            Engine.Run(1f);
            return player;
        }

        public static Player SpawnPlayer(string name, Vector3 position)
        {
            GameObject go = new GameObject("Player");
            go.transform.position = position;
            ZNetView view = go.AddComponent<ZNetView>();
            // Another player is another client's: his ZDO is owned by that client's peer id.
            if (Player.m_localPlayer != null) view.GetZDO().SetOwner(Player.s_players.Count + 1);
            Player player = go.AddComponent<Player>();
            player.m_playerName = name;
            player.OnSpawned();
            return player;
        }

        // Routed calls sent to another player's client run there, where he is the local player.
        public static void DeliverToOtherClients(ref int delivered)
        {
            var sent = ZRoutedRpc.instance.m_sentToOthers;
            for (; delivered < sent.Count; delivered++)
            {
                Player local = Player.m_localPlayer;
                foreach (Player other in Player.s_players.ToArray())
                {
                    if (other == local || sent[delivered].target != other.m_nview.GetZDO().GetOwner()) continue;
                    Player.m_localPlayer = other;
                    try { ZRoutedRpc.instance.HandleRoutedRPC(ZNet.instance.GetUID(), sent[delivered].method, sent[delivered].parameters); }
                    finally { Player.m_localPlayer = local; }
                }
            }
        }

        public static GameObject Spawn(string prefab, Vector3 position)
        {
            GameObject template = ZNetScene.instance.GetPrefab(prefab);
            return template != null ? Object.Instantiate(template, position, Quaternion.identity) : null;
        }

        public static ItemDrop.ItemData Give(Player player, string prefab, int amount = 1)
        {
            return player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), amount);
        }

        public static void HoldWand(Player player)
        {
            ItemDrop.ItemData wand = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == RunescapeMagicPlugin.WandPrefabName)
                ?? Give(player, RunescapeMagicPlugin.WandPrefabName);
            player.EquipItem(wand);
        }

        // The camera follows the player's look, so looking at a point aims every spell there.
        public static void AimAt(Player player, Vector3 point)
        {
            player.SetLookDir(point - player.GetEyePoint());
            Engine.Step();
        }

        // A mouse button pressed for one frame and released on the next.
        public static void Click(int button)
        {
            Input.SetMouseButton(button, true);
            Engine.Step();
            Input.SetMouseButton(button, false);
            Engine.Step();
        }
    }
}
