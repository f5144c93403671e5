/*
 * Plugin entry point that wires the mod together at load. Awake stores the static Instance that
 * GameStartedPatch reads, binds the spawn-chance setting, enables both patches and subscribes to
 * the creation of Fika's network manager. When a manager is created, the three packet types are
 * registered with handlers that apply fuel updates, spawn refuel points and play refuel sounds on
 * the receiving peer.
 */
using BepInEx.Configuration;
using BepInEx;
using StationRefuelling.Classes;
using Fika.Core.Modding;
using Fika.Core.Modding.Events;
using StationRefuelling.Classes.Packets;
using EFT;
using Fika.Core.Coop.Utils;
using Comfort.Common;
using Fika.Core.Networking;
using StationRefuelling.Patches;
using LiteNetLib;

namespace StationRefuelling
{
    [BepInPlugin("com.velmetec.stationrefuelling", "VELMETEC: Station Refuelling", "1.0")]
    [BepInDependency("com.fika.core")]
    // Main class
    public class StationRefuellingEntry : BaseUnityPlugin
    {
        // Config values
        public static StationRefuellingEntry Instance { get; private set; }
        public ConfigEntry<float> ActiveFuelPumpChance { get; private set; }

        // When the game loads
        public void Awake()
        {
            Instance = this;
            // Read as a percent at spawn time: a pump gets a point when its 0–99 roll is below
            // this value, which defaults to 50.
            ActiveFuelPumpChance = Config.Bind("General", "Active Fuel Pump Chance", 50f, "The chance in percent that a gas pump gets a refuel point.");

            // Patches
            new GameStartedPatch().Enable();
            new GetAvailableActionsPatch().Enable();

            // Client, Server/Host Method Calls
            FikaEventDispatcher.SubscribeEvent<FikaNetworkManagerCreatedEvent>(onFikaNetworkManagerCreatedEvent);
        }
        /// <summary>
        /// Runs for each network manager created and registers the same handlers whether this peer
        /// hosts or joins.
        /// </summary>
        private void onFikaNetworkManagerCreatedEvent(FikaNetworkManagerCreatedEvent @event)
        {
            @event.Manager.RegisterPacket<FuelUpdatePacket>(OnFuelUpdatePacket);
            @event.Manager.RegisterPacket<SpawnGasPumpPacket>(onSpawnGasPumpPacket);
            @event.Manager.RegisterPacket<RefuelingAudioPacket>(onRefuelingAudioPacket);
        }

        private void OnFuelUpdatePacket(FuelUpdatePacket packet)
        {
            // The player is looked up by the packet's NetId in this peer's CoopHandler, and an
            // unknown id is ignored. The client and server branches differ only in which singleton
            // supplies the CoopHandler.
            if (FikaBackendUtils.IsClient)
            {
                if (Singleton<FikaClient>.Instance.CoopHandler.Players.TryGetValue(packet.PlayerID, out var clientPlayer))
                {
                    GasPumpRefuelPoint.UpdateFuelToAllClients(clientPlayer,
                        packet.itemID, packet.FuelAmount);
                }
            }

            if (FikaBackendUtils.IsServer)
            {
                if (Singleton<FikaServer>.Instance.CoopHandler.Players.TryGetValue(packet.PlayerID, out var serverPlayer))
                {
                    GasPumpRefuelPoint.UpdateFuelToAllClients(serverPlayer,
                        packet.itemID, packet.FuelAmount);
                }
            }

        }

        private void onSpawnGasPumpPacket(SpawnGasPumpPacket packet)
        {
            GasPumpRefuelPoint.SpawnRefuelPoint(packet.pumpPosition);
        }

        /// <summary>
        /// additionalTime carries the sender's refillTime, so receivers time the looping sound the
        /// same way the sender does.
        /// </summary>
        private void onRefuelingAudioPacket(RefuelingAudioPacket packet)
        {
            GasPumpRefuelPoint.StartRefuelingSounds(packet.objectPosition, packet.additionalTime);
        }
    }
}
