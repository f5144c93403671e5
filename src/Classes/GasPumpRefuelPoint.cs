/*
 * Turns invisible boxes beside gas pumps into an interaction that refills a fuel can in the
 * player's equipment. The interaction menu calls RefillGasCanister, which picks the can and a
 * duration. StartRefillCanister then freezes the player, sends an audio packet and uses
 * StaticManager timers to schedule the fill, a fuel-update packet and the unfreeze.
 * StartRefuelingSounds plays a fixed chain of 3D clips through AudioSpawner3D, both locally and on
 * peers that receive the audio packet. The static helpers also serve the network handlers that
 * spawn points and apply fuel updates.
 */
using System;
using System.Linq;
using Comfort.Common;
using EFT;
using EFT.Interactive;
using EFT.InventoryLogic;
using Fika.Core.Coop.Players;
using Fika.Core.Coop.Utils;
using Fika.Core.Networking;
using LiteNetLib;
using Nexus.BundleLoader;
using StationRefuelling.Classes.Packets;
using UnityEngine;

namespace StationRefuelling.Classes
{
    public class GasPumpRefuelPoint : WorldInteractiveObject
    {
        /// <summary>
        /// Moving the box to the Interactive layer and destroying its renderer leaves an invisible
        /// collider where the cube was.
        /// </summary>
        public void Awake()
        {
            gameObject.layer = LayerMask.NameToLayer("Interactive");
            Destroy(gameObject.GetComponent<MeshRenderer>());
        }

        public void RefillGasCanister(GamePlayerOwner gpo)
        {
            // Takes the first fuel item among equipment items whose resource is below its maximum,
            // so full cans are skipped. If no such can exists, the method returns before the
            // player is frozen.
            FuelItemClass fuelItem = gpo.Player.Profile.Inventory.GetPlayerItems(EPlayerItems.Equipment)
                .OfType<FuelItemClass>()
                .FirstOrDefault((FuelItemClass fuelTank) =>
                fuelTank.ResourceHolderComponent.Value < fuelTank.ResourceHolderComponent.MaxResource);
            if (fuelItem == null)
            {
                return;
            }
            // The fill time is half the missing resource, in seconds: a can at 40 of 100 gives 60
            // missing, so 30 seconds. The held item is kept so it can be put back after the
            // empty-handed refuel.
            float refillTime = fuelItem.ResourceHolderComponent.MaxResource - fuelItem.ResourceHolderComponent.Value;
            Item itemInHands = gpo.Player.HandsController.Item;
            StartRefillCanister(gpo, fuelItem, itemInHands, refillTime / 2f);

        }

        /// <summary>
        /// Timeline from the call with refillTime 30: at 1 s the objectives panel shows a 35 s
        /// countdown, at 32 s the can is filled and a fuel packet is sent, and at 42.688 s (1 +
        /// 5.195 + 30 + 5.493 + 1) the player is unfrozen. 5.195 equals the sound chain's delay
        /// before the loop (1 + 0.7 + 1.5 + 1.995), and 5.493 is its gap before the lid closes at
        /// 40.688 s. Control therefore returns 2 s after the last sound starts.
        /// </summary>
        internal void StartRefillCanister(GamePlayerOwner gpo, FuelItemClass fuelItem, Item previousItemInHands, float refillTime)
        {
            FreezePlayerForRefueling(gpo);

            RefuelingAudioPacket packet = new RefuelingAudioPacket
            {
                objectPosition = gpo.Player.Position,
                additionalTime = refillTime
            };
            // On either role, the packet goes to the other peers, whose handler calls
            // StartRefuelingSounds, and the same sounds are also started here for this peer.
            if (FikaBackendUtils.IsClient)
            {
                Singleton<FikaClient>.Instance.SendData(ref packet, DeliveryMethod.ReliableUnordered);
                StartRefuelingSounds(gpo.Player.Position, refillTime);
            }

            if (FikaBackendUtils.IsServer)
            {
                Singleton<FikaServer>.Instance.SendDataToAll(ref packet, DeliveryMethod.ReliableUnordered);
                StartRefuelingSounds(gpo.Player.Position, refillTime);
            }
            
            StaticManager.Instance.WaitSeconds(1f, () =>
            {
                        gpo.ShowObjectivesPanel("Re-Fuelling Gas Tank {0:F1}", refillTime + 5f);
                        StaticManager.Instance.WaitSeconds(refillTime + 1f, () =>
                        {
                            // The player's NetId lets receivers find the same player in their
                            // CoopHandler. The amount sent is the can's maximum, truncated to int.
                            CoopPlayer player = gpo.Player as CoopPlayer;
                            FuelUpdatePacket packetFuel = new FuelUpdatePacket
                            {
                                PlayerID = player.NetId,
                                itemID = fuelItem.Id,
                                FuelAmount = (int)fuelItem.ResourceHolderComponent.MaxResource
                            };

                            if (FikaBackendUtils.IsClient)
                            {
                                Singleton<FikaClient>.Instance.SendData(ref packetFuel, DeliveryMethod.ReliableUnordered);
                            }

                            if (FikaBackendUtils.IsServer)
                            {
                                Singleton<FikaServer>.Instance.SendDataToAll(ref packetFuel, DeliveryMethod.ReliableUnordered);
                            }
                                // The local fill happens inside the delayed callback, so the can
                                // keeps its old value for the whole countdown.
                                fuelItem.ResourceHolderComponent.Value = fuelItem.ResourceHolderComponent.MaxResource;
                        });
                        StaticManager.Instance.WaitSeconds((5195 / 1000f) + refillTime + (5493 / 1000f) + 1f, () =>
                        {
                                UnfreezePlayerFromRefueling(gpo, previousItemInHands);
                        });
            });
        }

        /// <summary>
        /// Each clip is scheduled from the previous clip's callback, so the offsets add up: button
        /// at 1 s, lid at 1.7 s, fill start at 3.2 s, loop at 5.195 s, removal at 5.195 +
        /// refuelTime, and lid closing 5.493 s after that. The loop's object lives for its clip
        /// length plus 0.5 s plus refuelTime - 1 before it is destroyed.
        /// </summary>
        internal static void StartRefuelingSounds(Vector3 pos, float refuelTime)
        {
            StaticManager sm = StaticManager.Instance;
            sm.WaitSeconds(1f, () =>
            {
                AudioSpawner3D(ERefuelAudioType.PumpButton, pos, false);
                sm.WaitSeconds(0.7f, () =>
                {
                        AudioSpawner3D(ERefuelAudioType.OpenLid, pos, false);
                        sm.WaitSeconds(1.5f, () =>
                        {
                                AudioSpawner3D(ERefuelAudioType.RefuelBeginning, pos, false);
                                sm.WaitSeconds(1.995f, () =>
                                {
                                        AudioSpawner3D(ERefuelAudioType.RefuelLoop, pos, true, refuelTime - 1f);
                                        sm.WaitSeconds(refuelTime, () =>
                                        {
                                                AudioSpawner3D(ERefuelAudioType.RefuelEnd, pos, false);
                                                sm.WaitSeconds(5.493f, () =>
                                                {
                                                        AudioSpawner3D(ERefuelAudioType.CloseLid, pos, false);
                                                });
                                        });
                                });
                        });
                });
            });
        }

        /// <summary>
        /// Applies a fuel update on the receiving peer by finding the player's equipment fuel item
        /// with the given id and setting it to its maximum. A null player or id, or no matching
        /// item, changes nothing.
        /// </summary>
        internal static void UpdateFuelToAllClients(CoopPlayer p, string fuelItemID, int fuelAmount)
        {
            if (p == null || fuelItemID == null)
            {
                return;
            }
            FuelItemClass fuelItem = p.Profile.Inventory.GetPlayerItems(EPlayerItems.Equipment)
                .OfType<FuelItemClass>()
                .FirstOrDefault((FuelItemClass x) => x.Id == fuelItemID);
            if (fuelItem == null)
            {
                return;
            }
            fuelItem.ResourceHolderComponent.Value = fuelItem.ResourceHolderComponent.MaxResource;
        }

        /// <summary>
        /// CreatePrimitive gives a unit cube with a collider. Scaled to 2 high and raised by 1, its
        /// base sits at the pump position and it reaches 2 units up. Adding GasPumpRefuelPoint runs
        /// its Awake, which hides the cube.
        /// </summary>
        internal static void SpawnRefuelPoint(Vector3 pumpLocation)
        {
            GameObject interactablePoint = GameObject.CreatePrimitive(PrimitiveType.Cube);
            interactablePoint.transform.position = pumpLocation + new Vector3(0, 1, 0);
            interactablePoint.transform.rotation = Quaternion.identity;
            interactablePoint.transform.localScale = new Vector3(1f, 2f, 0.7f);
            interactablePoint.AddComponent<GasPumpRefuelPoint>();
        }

        /// <summary>
        /// Loads the cue's clip from the bundle named refuel_sounds and plays it from a new
        /// GameObject at the position, as fully 3D sound between 0.7 and 70 units. Looping is
        /// decided by the switch, so only RefuelLoop repeats. None or any unlisted value returns
        /// before anything is created, and a clip that does not load as an AudioClip creates
        /// nothing.
        /// </summary>
        internal static void AudioSpawner3D(ERefuelAudioType eRefuelAudio, Vector3 position, bool loop, float additionalAudioTime = 0f)
        {
            AssetBundle audioBundle = Nexus.BundleLoader.BundleLoaderPlugin.Instance.GetAssetBundle("refuel_sounds");
            AudioClip audioClip = null;
            loop = false;
            switch (eRefuelAudio)
            {
                default:
                    return;
                case ERefuelAudioType.None:
                    return;
                case ERefuelAudioType.PumpButton:
                    {
                        audioClip = audioBundle.LoadAsset("jerrybutton") as AudioClip;
                        break;
                    }

                case ERefuelAudioType.OpenLid:
                    {
                        audioClip = audioBundle.LoadAsset("jerrylid") as AudioClip;
                        break;
                    }
                case ERefuelAudioType.CloseLid:
                    {
                        audioClip = audioBundle.LoadAsset("jerryunlid") as AudioClip;
                        break;
                    }
                case ERefuelAudioType.RefuelBeginning:
                    {
                        audioClip = audioBundle.LoadAsset("jerryfillingloopbeginning") as AudioClip;
                        break;
                    }
                case ERefuelAudioType.RefuelLoop:
                    {
                        audioClip = audioBundle.LoadAsset("jerryfillingloop") as AudioClip;
                        loop = true;
                        break;
                    }
                case ERefuelAudioType.RefuelEnd:
                    {
                        audioClip = audioBundle.LoadAsset("jerryremoval") as AudioClip;
                        break;
                    }
            }
            if (audioClip != null)
            {
                GameObject audioObject = new GameObject(audioClip.name + " 3d Audio Object");

                AudioSource source = audioObject.AddComponent<AudioSource>();

                source.clip = audioClip;
                source.loop = loop;
                source.spatialBlend = 1.0f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 0.7f;
                // Past maxDistance a logarithmic rolloff stops attenuating: the sound stays at minDistance / maxDistance, 1% here.
                source.maxDistance = 70f;


                // Set the game object's position to the static position
                audioObject.transform.position = position;

                // Play the audio clip
                source.Play();

                // The object is destroyed half a second after the clip would end. For the looping
                // clip, additionalAudioTime extends that life, and the destroy is what stops the
                // loop.
                StaticManager.Instance.WaitSeconds(audioClip.length + 0.5f + additionalAudioTime, () =>
                {
                        Destroy(audioObject);
                });
            }
        }

        /// <summary>
        /// Empties the player's hands and blocks input for the whole refuel.
        /// UnfreezePlayerFromRefueling reverses both and is the only path that returns control.
        /// </summary>
        internal void FreezePlayerForRefueling(GamePlayerOwner gpo)
        {
            gpo.Player.SetEmptyHands(null);
            GamePlayerOwner.SetIgnoreInput(value: true);
        }

        internal void UnfreezePlayerFromRefueling(GamePlayerOwner gpo, Item itemInHandsPreviously)
        {
            gpo.Player.SetInHands(itemInHandsPreviously);
            GamePlayerOwner.SetIgnoreInput(value: false);
        }
    }
}
