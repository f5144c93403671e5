/*
 * Checks the refuelling plug-in end to end on one shared raid. The static constructor writes a
 * config with a chance of 100, loads the plug-ins and connects a host and a client over loopback
 * on port 25570, all in this process. Each test's constructor empties the scene and both player
 * tables, restores the host role and captures the console, so tests share only the network and the
 * loaded plug-ins. Tests act through the patched game methods, the refill action and packets
 * between the two ends. They read results from the scene, the players' cans and the printed sound
 * lines.
 */
using EFT;
using EFT.Interactive;
using Fika.Core.Coop.Players;
using Fika.Core.Coop.Utils;
using Fika.Core.Networking;
using HarmonyLib;
using LiteNetLib;
using StationRefuelling.Classes;
using StationRefuelling.Classes.Packets;
using StationRefuelling.Example;
using StationRefuelling.Patches;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace StationRefuelling.Tests
{
    // One raid for all tests, joined as the example joins it, with its host and its client on loopback in this process.
    public class RefuellingTests
    {
        private static readonly FikaServer Server;
        private static readonly FikaClient Client;
        private readonly StringWriter output = new StringWriter();

        static RefuellingTests()
        {
            Directory.CreateDirectory("BepInEx/config");
            // The config is written before the plug-ins load, so every pump that a raid start
            // finds becomes a refuel point unless a test lowers the chance.
            File.WriteAllText("BepInEx/config/com.velmetec.stationrefuelling.cfg", "Active Fuel Pump Chance = 100");
            CoopRaid.LoadPlugins();
            Server = CoopRaid.StartNetwork(new FikaServer(25570));
            Client = CoopRaid.StartNetwork(new FikaClient(25570));
            // Waits until the client counts the host as connected.
            Run(() => Client.ConnectedPeersCount == 1);
        }

        public RefuellingTests()
        {
            // Every game object has a Transform, so this destroys every object the previous test
            // left: points, sound sources and owners.
            foreach (Transform transform in Object.FindObjectsOfType<Transform>())
            {
                Object.Destroy(transform.gameObject);
            }
            Server.CoopHandler.Players.Clear();
            Client.CoopHandler.Players.Clear();
            // Each test starts in the host's role, and Run also leaves it there.
            FikaBackendUtils.IsServer = true;
            Console.SetOut(output);
        }

        private static GasPumpRefuelPoint[] Points => Object.FindObjectsOfType<GasPumpRefuelPoint>();

        private string[] Sounds => output.ToString().Split('\n').Where(line => line.StartsWith("Sound ")).ToArray();

        // The frame loop of both ends, each polling in its own role, with game time moving fast.
        private static void Run(Func<bool> until, float seconds = 60f)
        {
            // Game time moves 0.1 per frame, so the default 60 seconds is at most 600 frames with
            // 5 ms sleeps, about 3 seconds of wall time. The role flag is flipped around each poll
            // so the client's handlers see a client and the host's see a host.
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

        private void RunUntilSoundsEnd(int count)
        {
            // Finishes when count sound lines have been printed and every sound source has been
            // destroyed.
            Run(() => Sounds.Length == count && Object.FindObjectsOfType<AudioSource>().Length == 0);
        }

        private static float Fuel(CoopPlayer player)
        {
            // The "part" can starts at 90 out of 100, so a value of 100 means it was filled;
            // Single throws if that can is missing.
            return player.Profile.Inventory.Equipment.OfType<EFT.InventoryLogic.FuelItemClass>().Single(can => can.Id == "part").ResourceHolderComponent.Value;
        }

        private static ActionsTypesClass RefillAction(CoopPlayer player)
        {
            GasPumpRefuelPoint.SpawnRefuelPoint(new Vector3(0, 0, 0));
            GamePlayerOwner owner = new GameObject("GamePlayerOwner").AddComponent<GamePlayerOwner>();
            owner.Player = player;
            // Assert.Single also checks that the point offers exactly one action.
            return Assert.Single(GetActionsClass.GetAvailableActions(owner, Points[0]).Actions);
        }

        private static void Send<T>(T packet, bool toHost = false) where T : LiteNetLib.Utils.INetSerializable
        {
            if (toHost)
            {
                Client.SendData(ref packet, DeliveryMethod.ReliableOrdered);
                return;
            }
            Server.SendDataToAll(ref packet, DeliveryMethod.ReliableOrdered);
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
            CoopPlayer clientPlayer = CoopRaid.AddPlayer(Server.CoopHandler, 2);
            Send(new FuelUpdatePacket { PlayerID = 2, itemID = "part" }, true);
            Send(new RefuelingAudioPacket { objectPosition = clientPlayer.Position, additionalTime = 1f }, true);
            // Host handlers fill player 2's can on the host side and play the six-clip sequence.
            RunUntilSoundsEnd(6);
            Assert.Equal(100f, Fuel(clientPlayer));
        }

        [Fact]
        public void RaidStart_OnCustomsHost_SpawnsRefuelPointsAbovePumpsAndTellsTheClient()
        {
            Vector3[] above = CoopRaid.BuildMap("Customs").Select(pump => pump + new Vector3(0, 1, 0)).ToArray();
            CoopRaid.StartRaid("Customs");
            Assert.Equal(above, Points.Select(point => point.transform.position));
            Assert.All(Points, point => Assert.Equal(LayerMask.NameToLayer("Interactive"), point.gameObject.layer));
            Assert.All(Points, point => Assert.Null(point.GetComponent<MeshRenderer>()));
            // The host's spawn packets make the client spawn its own copies in the same scene, so
            // 9 Customs pumps give 18 points. The later nine are compared after sorting both sides
            // by their text.
            Run(() => Points.Length == 18);
            Assert.Equal(above.OrderBy(position => $"{position}"), Points.Skip(9).Select(point => point.transform.position).OrderBy(position => $"{position}"));
        }

        [Fact]
        public void RaidStart_SpawnsRefuelPointsByTheConfiguredChance()
        {
            Vector3[] above = CoopRaid.BuildMap("Shoreline").Select(pump => pump + new Vector3(0, 1, 0)).ToArray();
            CoopRaid.StartRaid("Shoreline");
            Assert.Equal(above, Points.Select(point => point.transform.position));
            // With the chance at 0 the second raid start spawns nothing, so the scene keeps 3
            // points; the value is put back at once for later tests.
            StationRefuellingEntry.Instance.ActiveFuelPumpChance.Value = 0f;
            CoopRaid.StartRaid("Shoreline");
            StationRefuellingEntry.Instance.ActiveFuelPumpChance.Value = 100f;
            Assert.Equal(3, Points.Length);
            // The client then spawns copies only from the first start's packets, 3 more.
            Run(() => Points.Length == 6);
        }

        [Fact]
        public void RaidStart_WithoutPumpsOrOnClient_SpawnsNothing()
        {
            CoopRaid.BuildMap("Customs");
            // The scene has the Customs pumps but the raid is on Factory, which spawns nothing;
            // the Customs start that follows runs as client and spawns nothing either.
            CoopRaid.StartRaid("Factory");
            FikaBackendUtils.IsServer = false;
            CoopRaid.StartRaid("Customs");
            // Two seconds of game time give any packet the chance to arrive before the scene is
            // checked.
            Run(() => false, 2f);
            Assert.Empty(Points);
        }

        [Fact]
        public void SpawnPacket_OnClient_SpawnsRefuelPointAboveItsPosition()
        {
            Send(new SpawnGasPumpPacket { pumpPosition = new Vector3(5, 0, 5) });
            Run(() => Points.Length == 1);
            Assert.Equal(new Vector3(5, 1, 5), Assert.Single(Points).transform.position);
        }

        [Fact]
        public void Actions_OfferRefillAtRefuelPointOnly()
        {
            Assert.Equal("REFILL GAS TANK", RefillAction(CoopRaid.AddPlayer(Server.CoopHandler, 1)).Name);
            // This is the only owner in the scene, the one RefillAction made.
            GamePlayerOwner owner = Object.FindObjectsOfType<GamePlayerOwner>()[0];
            Assert.Equal("EXAMINE", Assert.Single(GetActionsClass.GetAvailableActions(owner, new WorldInteractiveObject()).Actions).Name);
        }

        [Fact]
        public void RefillAction_OnHost_FillsFirstPartFullCanAndGivesHandsBack()
        {
            CoopPlayer player = CoopRaid.AddPlayer(Server.CoopHandler, 1);
            // Net ID 1 exists on both ends, so the client's copy of the player is checked too.
            CoopPlayer seenByClient = CoopRaid.AddPlayer(Client.CoopHandler, 1);
            EFT.InventoryLogic.Item rifle = player.HandsController.Item;
            RefillAction(player).Action();
            Assert.Null(player.HandsController.Item);
            Assert.True(GamePlayerOwner.IgnoreInput);
            Run(() => !GamePlayerOwner.IgnoreInput);
            Assert.Contains("Re-Fuelling Gas Tank 10.0", output.ToString());
            Assert.Equal(100f, Fuel(player));
            Assert.Equal(100f, Fuel(seenByClient));
            Assert.Same(rifle, player.HandsController.Item);
            // Heard on the host and, through the audio packet, on the client.
            Assert.Equal(12, Sounds.Length);
        }

        [Fact]
        public void RefillAction_WithoutPartFullCan_DoesNothing()
        {
            CoopPlayer player = CoopRaid.AddPlayer(Server.CoopHandler, 1);
            // Removes the second can added, the "part" one, which leaves only the full can.
            player.Profile.Inventory.Equipment.RemoveAt(1);
            RefillAction(player).Action();
            // Two seconds of game time give a refill, had one started, time to show.
            Run(() => false, 2f);
            Assert.NotNull(player.HandsController.Item);
            Assert.False(GamePlayerOwner.IgnoreInput);
            Assert.Empty(Sounds);
        }

        [Fact]
        public void Sounds_PlayInOrderAtOnePositionAndAreDestroyed()
        {
            // Plays at (1, 2, 3) with 3 extra seconds; RunUntilSoundsEnd waits for all six clips.
            GasPumpRefuelPoint.StartRefuelingSounds(new Vector3(1, 2, 3), 3f);
            RunUntilSoundsEnd(6);
            string[] clips = ["jerrybutton", "jerrylid", "jerryfillingloopbeginning", "jerryfillingloop", "jerryremoval", "jerryunlid"];
            Assert.Equal(clips.Select(clip => $"Sound {clip} at (1.00, 2.00, 3.00){(clip == "jerryfillingloop" ? ", looping" : "")}"), Sounds);
            Assert.Empty(Object.FindObjectsOfType<AudioSource>());
        }

        [Fact]
        public void AudioPacket_OnClient_PlaysSoundsAtItsPosition()
        {
            Send(new RefuelingAudioPacket { objectPosition = new Vector3(4, 0, 4), additionalTime = 1f });
            RunUntilSoundsEnd(6);
            Assert.All(Sounds, sound => Assert.Contains("at (4.00, 0.00, 4.00)", sound));
        }

        [Fact]
        public void FuelPacket_OnClient_FillsThatPlayersCanOnly()
        {
            CoopPlayer other = CoopRaid.AddPlayer(Client.CoopHandler, 1);
            CoopPlayer player = CoopRaid.AddPlayer(Client.CoopHandler, 2);
            // Player 9 is unknown and the item "missing" is not among player 1's cans; the test
            // checks that neither packet fills a can. Being ReliableOrdered, both reach the client
            // before the packet for player 2, so once player 2's can is full they have been
            // handled.
            Send(new FuelUpdatePacket { PlayerID = 9, itemID = "part" });
            Send(new FuelUpdatePacket { PlayerID = 1, itemID = "missing" });
            Send(new FuelUpdatePacket { PlayerID = 2, itemID = "part" });
            Run(() => Fuel(player) == 100f);
            Assert.Equal(100f, Fuel(player));
            Assert.Equal(90f, Fuel(other));
        }
    }
}
