// Stand-in for the game (the EFT namespaces): its application and raid settings, game world, players and their items, interactive objects, action menu and timed actions.
using System.Runtime.CompilerServices;
using EFT.Interactive;
using EFT.InventoryLogic;
using UnityEngine;

namespace EFT
{
    public interface ISession;

    public class ClientApplication<T>;

    public class TarkovApplication : ClientApplication<ISession>
    {
        private readonly RaidSettings _raidSettings;

        public TarkovApplication(string locationName)
        {
            _raidSettings = new RaidSettings { SelectedLocation = new LocationSettings { Name = locationName } };
        }
    }

    public class RaidSettings
    {
        public LocationSettings SelectedLocation { get; set; }
    }

    public class LocationSettings
    {
        public string Name { get; set; }
    }

    public class GameWorld
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGameStarted()
        {
            Console.WriteLine("Raid started");
        }
    }

    public enum EPlayerItems { Equipment }

    public class Player
    {
        public Profile Profile { get; } = new Profile();
        public HandsController HandsController { get; } = new HandsController();
        public Vector3 Position { get; set; }

        /// <summary>
        /// Empties the hands and runs the callback at once, where the game changes hands over time
        /// before calling back.
        /// </summary>
        public void SetEmptyHands(Action callback)
        {
            HandsController.Item = null;
            callback?.Invoke();
        }

        public void SetInHands(Item item) => HandsController.Item = item;
    }

    public class HandsController
    {
        public Item Item { get; set; }
    }

    public class Profile
    {
        public Inventory Inventory { get; } = new Inventory();
    }

    public class Inventory
    {
        public List<Item> Equipment { get; } = [];

        public IEnumerable<Item> GetPlayerItems(EPlayerItems items) => Equipment;
    }

    public class PlayerOwner : MonoBehaviour
    {
        public Player Player { get; set; }
    }

    public class GamePlayerOwner : PlayerOwner
    {
        public static bool IgnoreInput { get; private set; }

        public static void SetIgnoreInput(bool value) => IgnoreInput = value;

        /// <summary>
        /// Writes the text to the console with duration filling its format items, in place of the
        /// game's on-screen panel.
        /// </summary>
        public void ShowObjectivesPanel(string text, float duration) => Console.WriteLine(text, duration);
    }

    public class ActionsReturnClass
    {
        public List<ActionsTypesClass> Actions;
    }

    public class ActionsTypesClass
    {
        public string Name;
        public Action Action;
    }

    public static class GetActionsClass
    {
        // The game's own answer, for objects that the plug-in leaves alone.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ActionsReturnClass GetAvailableActions(GamePlayerOwner owner, IInteractive interactive)
            => new ActionsReturnClass { Actions = [new ActionsTypesClass { Name = "EXAMINE" }] };
    }

    // Runs each action once Time.time has moved on by its delay; the host's frame loop calls Update.
    public class StaticManager
    {
        private readonly List<(float Due, Action Action)> waiting = [];

        public static StaticManager Instance { get; } = new StaticManager();

        public void WaitSeconds(float seconds, Action action) => waiting.Add((Time.time + seconds, action));

        public void Update()
        {
            foreach ((float Due, Action Action) due in waiting.Where(wait => wait.Due <= Time.time).OrderBy(wait => wait.Due).ToList())
            {
                waiting.Remove(due);
                due.Action();
            }
        }
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();
    }
}

namespace EFT.Interactive
{
    public interface IInteractive;

    public class WorldInteractiveObject : MonoBehaviour, IInteractive;
}

namespace EFT.InventoryLogic
{
    public class Item
    {
        public string Id { get; set; }
    }

    public class FuelItemClass : Item
    {
        public ResourceHolderComponent ResourceHolderComponent { get; } = new ResourceHolderComponent();
    }

    public class ResourceHolderComponent
    {
        public float Value { get; set; }
        public float MaxResource { get; set; }
    }
}
