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
            Plugin = new GameObject("BepInEx_Manager").AddComponent<RunescapeMagicPlugin>();

            GameObject main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            new ZRoutedRpc(false);
            main.AddComponent<ZoneSystem>();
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
            go.AddComponent<ZNetView>();
            Player player = go.AddComponent<Player>();
            player.m_playerName = name;
            player.OnSpawned();
            return player;
        }
    }
}
