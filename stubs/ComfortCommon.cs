// Stand-in for the game's Comfort.Common library: one shared instance of a type, which the host creates.
namespace Comfort.Common
{
    public static class Singleton<T> where T : class
    {
        public static T Instance { get; private set; }

        public static void Create(T instance) => Instance = instance;
    }
}
