// Stand-in for REPOLib, not REPOLib itself: a plug-in under the GUID "REPOLib" with which other
// plug-ins register valuable prefabs, each under a Resources path from which Photon makes it.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "0.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace REPOLib.Modules
{
    public static class Valuables
    {
        private static readonly List<GameObject> registeredValuables = new List<GameObject>();

        public static IReadOnlyList<GameObject> RegisteredValuables => registeredValuables;

        public static void RegisterValuable(GameObject prefab)
        {
            Resources.Register(ResourcesHelper.GetValuablePrefabPath(prefab), prefab);
            registeredValuables.Add(prefab);
        }
    }

    public static class ResourcesHelper
    {
        public static string GetValuablePrefabPath(GameObject prefab) => "Valuables/" + prefab.name;
    }
}
