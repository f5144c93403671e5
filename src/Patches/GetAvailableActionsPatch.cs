/*
 * Replaces the interaction menu for refuel points. A prefix on GetActionsClass.GetAvailableActions
 * checks whether the target is a GasPumpRefuelPoint. If it is, the prefix returns a single refill
 * action and skips the original method; otherwise the game builds its usual menu.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EFT;
using EFT.Interactive;
using SPT.Reflection.Patching;
using StationRefuelling.Classes;

namespace StationRefuelling.Patches
{
    public class GetAvailableActionsPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            // The overload is chosen by its exact public static signature taking a GamePlayerOwner
            // and an IInteractive.
            return typeof(GetActionsClass).GetMethod("GetAvailableActions", BindingFlags.Public | BindingFlags.Static,
                null, new Type[] { typeof(GamePlayerOwner), typeof(IInteractive) }, null);
        }

        [PatchPrefix]
        private static bool Prefix(GamePlayerOwner owner, IInteractive interactive, ref ActionsReturnClass __result)
        {
            var interactiveObject = interactive as GasPumpRefuelPoint;

            if (interactiveObject != null)
            {
                __result = new ActionsReturnClass
                {
                    Actions = new List<ActionsTypesClass> {
                            new ActionsTypesClass
                            {
                                Name = "REFILL GAS TANK", Action = () =>
                                {
                                    // The action captures this owner and point, so choosing it
                                    // starts RefillGasCanister for that player.
                                    interactiveObject.RefillGasCanister(owner);
                                }
                            }
                        }
                };
                // Returning false makes Harmony skip the original and keep __result as set here;
                // returning true leaves every other interactive unchanged.
                return false;
            }

            return true;
        }
    }
}
