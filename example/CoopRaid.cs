// A start for the plug-in: one instance of a co-op raid, doing what the game, BepInEx and Fika do, on the stand-ins of stubs/.
//   dotnet run --project example -- host [Map]      and, in a second terminal:      dotnet run --project example -- client
using System.Diagnostics;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using Fika.Core.Coop.Players;
using Fika.Core.Coop.Utils;
using Fika.Core.Modding;
using Fika.Core.Modding.Events;
using Fika.Core.Networking;
using Nexus.BundleLoader;
using StationRefuelling.Classes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StationRefuelling.Example
{
    public static class CoopRaid
    {
        /// <summary>
        /// Runs one end of the raid from start to finish. It builds the scene, loads the plug-ins
        /// and joins the network as host or client. Then it starts the raid, uses the first refuel
        /// point's refill action twice and prints each player's cans and hands.
        /// </summary>
        public static void Main(string[] args)
        {
            // Only a first argument of exactly "host" makes a host; any other argument, or none,
            // makes a client.
            bool host = args.FirstOrDefault() == "host";
            string map = args.ElementAtOrDefault(1) ?? "Customs";
            // The port comes from FIKA_PORT when it is set, else 25565; a value that is not an
            // integer makes int.Parse throw.
            int port = int.Parse(Environment.GetEnvironmentVariable("FIKA_PORT") ?? "25565");
            // The scene is built before the raid starts, since the raid start is where the pumps
            // are looked up.
            BuildMap(map);
            LoadPlugins();
            // The role is set before the network manager is created and announced to the plug-ins.
            FikaBackendUtils.IsServer = host;
            FikaNetworkManager manager = host ? StartNetwork(new FikaServer(port)) : StartNetwork(new FikaClient(port));
            // Both ends register the same two players, net IDs 1 and 2, so a packet naming either
            // ID finds a player on each side.
            CoopPlayer[] players = [AddPlayer(manager.CoopHandler, 1), AddPlayer(manager.CoopHandler, 2)];
            GamePlayerOwner owner = new GameObject("GamePlayerOwner").AddComponent<GamePlayerOwner>();
            // The host controls player 1 and the client player 2.
            owner.Player = players[host ? 0 : 1];
            Console.WriteLine(host ? $"Host on port {port}, waiting for a client" : $"Client of localhost:{port}");
            // Waits up to 30 seconds of wall time for the other end; on timeout the run goes on
            // without it.
            Run(manager, () => manager.ConnectedPeersCount > 0, 30f);
            StartRaid(map);
            GasPumpRefuelPoint[] points = [];
            // The lambda keeps the last search in points for the lines below. With a limit of 0
            // the host searches once, as its own raid start has already spawned its points. The
            // client keeps polling up to 30 seconds for the host's spawn packets.
            Run(manager, () => (points = Object.FindObjectsOfType<GasPumpRefuelPoint>()).Length > 0, host ? 0f : 30f);
            Console.WriteLine($"Refuel points: {string.Join(", ", points.Select(point => point.transform.position))}");
            if (points.Length == 0)
            {
                Console.WriteLine($"No refuel point on {map}");
                return;
            }
            List<ActionsTypesClass> actions = GetActionsClass.GetAvailableActions(owner, points[0]).Actions;
            Console.WriteLine($"Actions offered: {string.Join(", ", actions.Select(action => action.Name))}");
            // Single throws unless exactly one offered action has this name.
            actions.Single(action => action.Name == "REFILL GAS TANK").Action();
            // Waits up to 120 seconds until input is given back at the end of the refill and, on
            // the host, until the client has left. The host keeps polling meanwhile, so the
            // client's packets are still handled.
            Run(manager, () => !GamePlayerOwner.IgnoreInput && (!host || manager.ConnectedPeersCount == 0), 120f);
            Console.WriteLine("REFILL GAS TANK picked again");
            actions[0].Action();
            foreach (CoopPlayer player in players)
            {
                string cans = string.Join(", ", player.Profile.Inventory.Equipment.OfType<FuelItemClass>()
                    .Select(can => $"{can.Id} {can.ResourceHolderComponent.Value}/{can.ResourceHolderComponent.MaxResource}"));
                // A player with empty hands prints nothing after "in hands".
                Console.WriteLine($"Player {player.NetId}: cans {cans}; in hands {player.HandsController.Item?.Id}");
            }
            manager.Stop();
        }

        // The game's scene: the map's gas pumps, under the objects and at the child indices that GameStartedPatch looks up.
        public static Vector3[] BuildMap(string map)
        {
            (string Path, int[] Pumps)[] parents = map switch
            {
                "Customs" => [("SBG_Custom_AZS/OO/PROPS/AZS_outdoor_group2", [72, 73, 74]),
                    ("SBG_Custom_AZS_Old/OO/PROPS/OUTDOOR/part_02/GameObject", [1, 2, 3]),
                    ("SBG_Custom_AZS_Old/OO/PROPS/OUTDOOR/part_02/GameObject (1)", [1, 2, 3])],
                "Shoreline" => [("SBG_Shoreline_South/OO/AZS", [83, 85, 90])],
                _ => []
            };
            // For each parent path, makes the missing nodes and then children 0 up to the highest
            // pump index, so GetChild of each pump index lands on an object named gas_pump.
            return parents.SelectMany(parent =>
            {
                Transform at = null;
                string path = null;
                foreach (string name in parent.Path.Split('/'))
                {
                    // The path grows one name at a time: "SBG_Shoreline_South", then
                    // "SBG_Shoreline_South/OO", then the full path.
                    path = path == null ? name : path + "/" + name;
                    // Find reuses a node made for an earlier path, such as the part_02 node shared
                    // by the two older Customs paths, so shared prefixes are not made twice.
                    GameObject node = GameObject.Find(path) ?? new GameObject(name);
                    // Only a node without a parent is attached, so a reused node keeps its place
                    // and is not added to its parent's children again; a root stays parentless
                    // because at is null for the first name.
                    node.transform.parent ??= at;
                    at = node.transform;
                }
                // The first Customs parent gets 75 children, indices 0 to 74. Built again without
                // clearing the scene, a parent gets a second run of children after the first, and
                // GetChild still returns the first run's objects.
                for (int index = 0; index <= parent.Pumps.Max(); index++)
                {
                    GameObject child = new GameObject(parent.Pumps.Contains(index) ? "gas_pump" : "prop");
                    child.transform.parent = at;
                    // x is the index and z the length of the full path, so pumps under different
                    // parents differ. Pump 72 of AZS_outdoor_group2 sits at (72, 0, 42), and pump
                    // 1 of the two older parents sits at z 54 and z 58.
                    child.transform.position = new Vector3(index, 0, path.Length);
                }
                return parent.Pumps.Select(index => at.GetChild(index).position);
            }).ToArray();
        }

        // BepInEx: each plug-in is a component of its manager object, whose Awake runs as it is added.
        public static void LoadPlugins()
        {
            GameObject chainloader = new GameObject("BepInEx_Manager");
            // BundleLoaderPlugin is added first, so its Instance is set before the refuelling
            // plug-in's Awake runs.
            chainloader.AddComponent<BundleLoaderPlugin>();
            chainloader.AddComponent<StationRefuellingEntry>();
        }

        // Fika: its host's or client's network manager, shared and announced to the plug-ins.
        public static T StartNetwork<T>(T manager) where T : FikaNetworkManager
        {
            // The singleton is set before the event, so a handler that reads Singleton<T>.Instance
            // already finds this manager.
            Singleton<T>.Create(manager);
            FikaEventDispatcher.DispatchEvent(new FikaNetworkManagerCreatedEvent(manager));
            return manager;
        }

        // A player with a full fuel can, a part-full one and an item in hands.
        public static CoopPlayer AddPlayer(CoopHandler coopHandler, int netId)
        {
            CoopPlayer player = new CoopPlayer { NetId = netId, Position = new Vector3(netId, 0, 0) };
            // Each player gets a can with id "full" at 100 and one with id "part" at 90, both out
            // of 100.
            foreach ((string id, float fuel) in new[] { ("full", 100f), ("part", 90f) })
            {
                FuelItemClass can = new FuelItemClass { Id = id };
                can.ResourceHolderComponent.MaxResource = 100f;
                can.ResourceHolderComponent.Value = fuel;
                player.Profile.Inventory.Equipment.Add(can);
            }
            player.SetInHands(new Item { Id = $"rifle of player {netId}" });
            // An existing player with the same net ID is replaced.
            coopHandler.Players[netId] = player;
            return player;
        }

        /// <summary>
        /// Registers the application that carries the map name as the raid's location, then calls
        /// OnGameStarted on a new GameWorld, the method the plug-in's patch follows.
        /// </summary>
        public static void StartRaid(string map)
        {
            Singleton<ClientApplication<ISession>>.Create(new TarkovApplication(map));
            new GameWorld().OnGameStarted();
        }

        // The frame loop at the wall clock's pace: game time, the network, and what is due.
        private static void Run(FikaNetworkManager manager, Func<bool> until, float seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The condition is checked before each frame, so one that is already true returns
            // without a frame; each frame sleeps 20 ms, about 50 frames a second.
            for (float start = Time.time; !until() && clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(20))
            {
                // Game time is the start value plus the wall time since the call, so a 3-second
                // wait queued in StaticManager takes 3 real seconds.
                Time.time = start + (float)clock.Elapsed.TotalSeconds;
                // Arrived packets are handed on before due actions run within the same frame.
                manager.PollEvents();
                StaticManager.Instance.Update();
            }
        }
    }
}
