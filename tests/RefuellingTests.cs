using Comfort.Common;
using EFT;
using EFT.Interactive;
using EFT.InventoryLogic;
using Fika.Core.Coop.Players;
using Fika.Core.Coop.Utils;
using Fika.Core.Modding;
using Fika.Core.Modding.Events;
using Fika.Core.Networking;
using HarmonyLib;
using LiteNetLib;
using Nexus.BundleLoader;
using StationRefuelling.Classes;
using StationRefuelling.Classes.Packets;
using StationRefuelling.Patches;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace StationRefuelling.Tests
{
    // One raid for all tests, as the game has it: BepInEx loads the plug-ins once, Fika makes a host and a client on loopback.
    public sealed class Raid
    {
        public readonly FikaServer Server = new FikaServer(25570);
        public readonly FikaClient Client = new FikaClient(25570);

        public Raid()
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/com.velmetec.stationrefuelling.cfg", "Active Fuel Pump Chance = 100\n");
            GameObject chainloader = new GameObject("BepInEx_Manager");
            chainloader.AddComponent<BundleLoaderPlugin>();
            chainloader.AddComponent<StationRefuellingEntry>();
            Singleton<FikaServer>.Create(Server);
            Singleton<FikaClient>.Create(Client);
            FikaEventDispatcher.DispatchEvent(new FikaNetworkManagerCreatedEvent(Server));
            FikaEventDispatcher.DispatchEvent(new FikaNetworkManagerCreatedEvent(Client));
            Run(() => Server.ConnectedPeersCount == 1 && Client.ConnectedPeersCount == 1);
        }

        // The frame loop of both ends, each polling in its own role, until the condition holds or game time runs out.
        public void Run(Func<bool> until, float seconds = 60f)
        {
            for (float end = Time.time + seconds; !until() && Time.time < end; Time.time += 0.1f)
            {
                FikaBackendUtils.IsServer = false;
                Client.PollEvents();
                FikaBackendUtils.IsServer = true;
                Server.PollEvents();
                StaticManager.Instance.Update();
                Thread.Sleep(5);
            }
        }
    }

    [CollectionDefinition("Raid")]
    public class RaidCollection : ICollectionFixture<Raid>
    {
    }

    [Collection("Raid")]
    public class RefuellingTests
    {
        private readonly Raid raid;
        private readonly StringWriter output = new StringWriter();

        public RefuellingTests(Raid raid)
        {
            this.raid = raid;
            foreach (Transform transform in Object.FindObjectsOfType<Transform>())
            {
                Object.Destroy(transform.gameObject);
            }
            raid.Server.CoopHandler.Players.Clear();
            raid.Client.CoopHandler.Players.Clear();
            FikaBackendUtils.IsServer = true;
            Console.SetOut(output);
        }

        private static GasPumpRefuelPoint[] Points => Object.FindObjectsOfType<GasPumpRefuelPoint>();

        private string[] Sounds => output.ToString().Split('\n').Where(line => line.StartsWith("Sound ")).Select(line => line.Trim()).ToArray();

        private static FuelItemClass Can(string id, float value)
        {
            FuelItemClass can = new FuelItemClass { Id = id };
            can.ResourceHolderComponent.MaxResource = 100f;
            can.ResourceHolderComponent.Value = value;
            return can;
        }

        private static CoopPlayer Player(CoopHandler handler, int netId)
        {
            CoopPlayer player = new CoopPlayer { NetId = netId, Position = new Vector3(netId, 0, 0) };
            player.Profile.Inventory.Equipment.AddRange([new Item { Id = "helmet" }, Can("full", 100f), Can("part", 90f)]);
            player.SetInHands(new Item { Id = "rifle" });
            handler.Players[netId] = player;
            return player;
        }

        private static float Fuel(CoopPlayer player, string id)
        {
            return player.Profile.Inventory.Equipment.OfType<FuelItemClass>().Single(can => can.Id == id).ResourceHolderComponent.Value;
        }

        private static ActionsReturnClass ActionsAtRefuelPoint(CoopPlayer player)
        {
            GasPumpRefuelPoint.SpawnRefuelPoint(new Vector3(0, 0, 0));
            GamePlayerOwner owner = new GameObject("Player").AddComponent<GamePlayerOwner>();
            owner.Player = player;
            return GetActionsClass.GetAvailableActions(owner, Points[0]);
        }

        private static void StartRaid(string map)
        {
            Singleton<ClientApplication<ISession>>.Create(new TarkovApplication(map));
            new GameWorld().OnGameStarted();
        }

        private void RunUntilSoundsEnd(int count)
        {
            raid.Run(() => Sounds.Length == count && Object.FindObjectsOfType<AudioSource>().Length == 0);
        }

        // The map's pumps where GameStartedPatch looks for them: each parent path and the child indices that are pumps.
        private static Vector3[] BuildMap(string map)
        {
            (string Path, int[] Pumps)[] parents = map switch
            {
                "Customs" => [("SBG_Custom_AZS/OO/PROPS/AZS_outdoor_group2", [72, 73, 74]),
                    ("SBG_Custom_AZS_Old/OO/PROPS/OUTDOOR/part_02/GameObject", [1, 2, 3]),
                    ("SBG_Custom_AZS_Old/OO/PROPS/OUTDOOR/part_02/GameObject (1)", [1, 2, 3])],
                "Shoreline" => [("SBG_Shoreline_South/OO/AZS", [83, 85, 90])],
                _ => []
            };
            return parents.SelectMany(parent =>
            {
                Transform at = null;
                string path = null;
                foreach (string name in parent.Path.Split('/'))
                {
                    path = path == null ? name : path + "/" + name;
                    GameObject node = GameObject.Find(path) ?? new GameObject(name);
                    node.transform.parent ??= at;
                    at = node.transform;
                }
                for (int index = 0; index <= parent.Pumps.Max(); index++)
                {
                    GameObject child = new GameObject(parent.Pumps.Contains(index) ? "gas_pump" : "prop");
                    child.transform.parent = at;
                    child.transform.position = new Vector3(index, 0, path.Length);
                }
                return parent.Pumps.Select(index => at.GetChild(index).transform.position);
            }).ToArray();
        }

        [Fact]
        public void Load_EnablesBothPatches()
        {
            Assert.Contains(Harmony.GetPatchInfo(typeof(GameWorld).GetMethod("OnGameStarted")).Postfixes,
                patch => patch.PatchMethod.DeclaringType == typeof(GameStartedPatch));
            Assert.Contains(Harmony.GetPatchInfo(typeof(GetActionsClass).GetMethod("GetAvailableActions")).Prefixes,
                patch => patch.PatchMethod.DeclaringType == typeof(GetAvailableActionsPatch));
        }

        [Fact]
        public void Packets_FromClient_ReachHostHandlers()
        {
            CoopPlayer clientPlayer = Player(raid.Server.CoopHandler, 2);
            FuelUpdatePacket fuel = new FuelUpdatePacket { PlayerID = 2, itemID = "part", FuelAmount = 100 };
            RefuelingAudioPacket audio = new RefuelingAudioPacket { objectPosition = new Vector3(2, 0, 0), additionalTime = 1f };
            raid.Client.SendData(ref fuel, DeliveryMethod.ReliableUnordered);
            raid.Client.SendData(ref audio, DeliveryMethod.ReliableUnordered);
            RunUntilSoundsEnd(6);
            Assert.Equal(100f, Fuel(clientPlayer, "part"));
            Assert.Equal(6, Sounds.Length);
        }

        [Fact]
        public void RaidStart_OnCustomsHost_SpawnsRefuelPointsAbovePumpsAndTellsTheClient()
        {
            Vector3[] above = BuildMap("Customs").Select(pump => pump + new Vector3(0, 1, 0)).ToArray();
            StartRaid("Customs");
            GasPumpRefuelPoint[] spawned = Points;
            Assert.Equal(above, spawned.Select(point => point.transform.position));
            Assert.All(spawned, point =>
            {
                Assert.Equal(LayerMask.NameToLayer("Interactive"), point.gameObject.layer);
                Assert.Null(point.GetComponent<MeshRenderer>());
            });
            raid.Run(() => Points.Length == 2 * spawned.Length, 5f);
            Assert.Equal(spawned.Select(point => point.transform.position).OrderBy(position => position.x + 100 * position.z),
                Points.Except(spawned).Select(point => point.transform.position).OrderBy(position => position.x + 100 * position.z));
        }

        [Fact]
        public void RaidStart_SpawnsRefuelPointsByTheConfiguredChance()
        {
            BuildMap("Shoreline");
            StationRefuellingEntry.Instance.ActiveFuelPumpChance.Value = 0f;
            StartRaid("Shoreline");
            Assert.Empty(Points);
            StationRefuellingEntry.Instance.ActiveFuelPumpChance.Value = 100f;
            StartRaid("Shoreline");
            Assert.Equal(3, Points.Length);
            raid.Run(() => Points.Length == 6);
        }

        [Fact]
        public void RaidStart_WithoutPumpsOrOnClient_SpawnsNothing()
        {
            BuildMap("Customs");
            StartRaid("Factory");
            FikaBackendUtils.IsServer = false;
            StartRaid("Customs");
            raid.Run(() => false, 2f);
            Assert.Empty(Points);
        }

        [Fact]
        public void SpawnPacket_OnClient_SpawnsRefuelPointAboveItsPosition()
        {
            SpawnGasPumpPacket packet = new SpawnGasPumpPacket { pumpPosition = new Vector3(5, 0, 5) };
            raid.Server.SendDataToAll(ref packet, DeliveryMethod.ReliableUnordered);
            raid.Run(() => Points.Length == 1);
            Assert.Equal(new Vector3(5, 1, 5), Assert.Single(Points).transform.position);
        }

        [Fact]
        public void Actions_OfferRefillAtRefuelPointOnly()
        {
            CoopPlayer player = Player(raid.Server.CoopHandler, 1);
            Assert.Equal("REFILL GAS TANK", Assert.Single(ActionsAtRefuelPoint(player).Actions).Name);
            GamePlayerOwner owner = Points[0].gameObject.AddComponent<GamePlayerOwner>();
            Assert.Equal("EXAMINE", Assert.Single(GetActionsClass.GetAvailableActions(owner, new WorldInteractiveObject()).Actions).Name);
        }

        [Fact]
        public void RefillAction_OnHost_FillsFirstPartFullCanAndGivesHandsBack()
        {
            CoopPlayer player = Player(raid.Server.CoopHandler, 1);
            CoopPlayer seenByClient = Player(raid.Client.CoopHandler, 1);
            Item rifle = player.HandsController.Item;
            ActionsAtRefuelPoint(player).Actions[0].Action();
            Assert.Null(player.HandsController.Item);
            Assert.True(GamePlayerOwner.IgnoreInput);
            raid.Run(() => !GamePlayerOwner.IgnoreInput);
            Assert.Contains("Re-Fuelling Gas Tank 10.0", output.ToString());
            Assert.Equal(100f, Fuel(player, "part"));
            Assert.Equal(100f, Fuel(seenByClient, "part"));
            Assert.Same(rifle, player.HandsController.Item);
            // Heard on the host and, through the audio packet, on the client.
            Assert.Equal(12, Sounds.Length);
        }

        [Fact]
        public void RefillAction_WithoutPartFullCan_DoesNothing()
        {
            CoopPlayer player = Player(raid.Server.CoopHandler, 1);
            player.Profile.Inventory.Equipment.RemoveAll(item => item.Id == "part");
            ActionsAtRefuelPoint(player).Actions[0].Action();
            raid.Run(() => false, 2f);
            Assert.NotNull(player.HandsController.Item);
            Assert.False(GamePlayerOwner.IgnoreInput);
            Assert.Empty(Sounds);
        }

        [Fact]
        public void Sounds_PlayInOrderAtOnePositionAndAreDestroyed()
        {
            GasPumpRefuelPoint.StartRefuelingSounds(new Vector3(1, 2, 3), 3f);
            RunUntilSoundsEnd(6);
            string[] clips = ["jerrybutton", "jerrylid", "jerryfillingloopbeginning", "jerryfillingloop", "jerryremoval", "jerryunlid"];
            Assert.Equal(clips.Select(clip => $"Sound {clip} at (1.00, 2.00, 3.00){(clip == "jerryfillingloop" ? ", looping" : "")}"), Sounds);
            Assert.Empty(Object.FindObjectsOfType<AudioSource>());
        }

        [Fact]
        public void AudioPacket_OnClient_PlaysSoundsAtItsPosition()
        {
            RefuelingAudioPacket packet = new RefuelingAudioPacket { objectPosition = new Vector3(4, 0, 4), additionalTime = 1f };
            raid.Server.SendDataToAll(ref packet, DeliveryMethod.ReliableUnordered);
            RunUntilSoundsEnd(6);
            Assert.All(Sounds, sound => Assert.Contains("at (4.00, 0.00, 4.00)", sound));
        }

        [Fact]
        public void FuelPacket_OnClient_FillsThatPlayersCan()
        {
            CoopPlayer seenByClient = Player(raid.Client.CoopHandler, 1);
            FuelUpdatePacket packet = new FuelUpdatePacket { PlayerID = 1, itemID = "part", FuelAmount = 100 };
            raid.Server.SendDataToAll(ref packet, DeliveryMethod.ReliableUnordered);
            raid.Run(() => Fuel(seenByClient, "part") == 100f);
            Assert.Equal(100f, Fuel(seenByClient, "part"));
        }

        [Fact]
        public void FuelPacket_ForUnknownPlayerOrItem_ChangesNothing()
        {
            CoopPlayer known = Player(raid.Client.CoopHandler, 1);
            CoopPlayer last = Player(raid.Client.CoopHandler, 2);
            foreach (FuelUpdatePacket sent in new[] { new FuelUpdatePacket { PlayerID = 9, itemID = "part" },
                new FuelUpdatePacket { PlayerID = 1, itemID = "helmet" }, new FuelUpdatePacket { PlayerID = 2, itemID = "part" } })
            {
                FuelUpdatePacket packet = sent;
                raid.Server.SendDataToAll(ref packet, DeliveryMethod.ReliableOrdered);
            }
            raid.Run(() => Fuel(last, "part") == 100f);
            Assert.Equal(90f, Fuel(known, "part"));
        }
    }
}
