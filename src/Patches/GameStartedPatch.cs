/*
 * Chooses refuel point locations when a raid starts. A postfix on GameWorld.OnGameStarted reads
 * the selected location through a non-public field. On the server only, it collects hard-coded
 * pump objects for two named maps into the shared MapGasPumps list. SpawnRefuelPointsOnMap then
 * rolls each pump against the configured chance, builds a point locally and broadcasts its
 * position. Clients create only the points the server announces.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.Interactive;
using Fika.Core.Coop.Utils;
using Fika.Core.Networking;
using HarmonyLib;
using LiteNetLib;
using SPT.Reflection.Patching;
using StationRefuelling.Classes;
using StationRefuelling.Classes.Packets;
using UnityEngine;

namespace StationRefuelling.Patches
{
    public class GameStartedPatch : ModulePatch
    {
        /// <summary>
        /// Cleared and refilled at each server raid start; the client path never fills it.
        /// </summary>
        public static List<GameObject> MapGasPumps = [];

        protected override System.Reflection.MethodBase GetTargetMethod()
        {
            return typeof(GameWorld).GetMethod("OnGameStarted");
        }

        [PatchPostfix]
        private static void Postfix(GameWorld __instance)
        {
            var tarkovApplication = (TarkovApplication)Singleton<ClientApplication<ISession>>.Instance;
            var raidSettings = (RaidSettings)typeof(TarkovApplication).GetField("_raidSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tarkovApplication);
            GameObject refuelPointsBoxParent = null;
            if (FikaBackendUtils.IsServer)
            {
                MapGasPumps.Clear();
                // Pumps are found by scene path and fixed child index; the three groups give nine
                // pumps on Customs.
                if (raidSettings.SelectedLocation.Name == "Customs")
                {
                    refuelPointsBoxParent = GameObject.Find("SBG_Custom_AZS/OO/PROPS/AZS_outdoor_group2");
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(72).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(73).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(74).gameObject);

                    refuelPointsBoxParent = GameObject.Find("SBG_Custom_AZS_Old/OO/PROPS/OUTDOOR/part_02/GameObject");
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(1).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(2).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(3).gameObject);

                    refuelPointsBoxParent = GameObject.Find("SBG_Custom_AZS_Old/OO/PROPS/OUTDOOR/part_02/GameObject (1)");
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(1).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(2).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(3).gameObject);
                }

                // Shoreline adds three pumps from a single group.
                if (raidSettings.SelectedLocation.Name == "Shoreline")
                {
                    MapGasPumps.Clear();
                    refuelPointsBoxParent = GameObject.Find("SBG_Shoreline_South/OO/AZS");
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(83).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(85).gameObject);
                    MapGasPumps.Add(refuelPointsBoxParent.transform.GetChild(90).gameObject);
                }

                // Any other map leaves the list empty, so no points spawn.
                if (!MapGasPumps.IsNullOrEmpty())
                {
                    SpawnRefuelPointsOnMap();
                }
            }
        }

        internal static void SpawnRefuelPointsOnMap()
        {
            // The integer RandomRange returns 0 to 99. With a chance of 50, rolls 0 to 49 spawn a
            // point, which is 50 of 100 outcomes; a chance of 0 never spawns one and 100 or more
            // always does.
            foreach (GameObject pump in MapGasPumps)
            {
                // Decide whether or not to spawn a refueling point at this gas pump.
                if (UnityEngine.Random.RandomRange(0, 100) >= StationRefuellingEntry.Instance.ActiveFuelPumpChance.Value)
                {
                    continue;
                }
                GasPumpRefuelPoint.SpawnRefuelPoint(pump.transform.position);
                SpawnGasPumpPacket packet = new SpawnGasPumpPacket
                {
                    pumpPosition = pump.transform.position
                };
                // Each spawned point is announced separately. Receivers call SpawnRefuelPoint with
                // the same position, so host and clients end up with matching points.
                Singleton<FikaServer>.Instance.SendDataToAll(ref packet, DeliveryMethod.ReliableUnordered);
            }
        }
    }
}
