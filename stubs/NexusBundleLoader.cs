// Stand-in for the bundle loader plug-in (Nexus.BundleLoader): loads a bundle by name from the bundles folder beside the plug-in.
using BepInEx;
using UnityEngine;

namespace Nexus.BundleLoader
{
    public class BundleLoaderPlugin : BaseUnityPlugin
    {
        public static BundleLoaderPlugin Instance { get; private set; }

        public void Awake() => Instance = this;

        public AssetBundle GetAssetBundle(string name) => AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "bundles", name));
    }
}
