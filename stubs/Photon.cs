// Stand-in for Photon PUN, not Photon itself: a room object is made on this machine alone, from the
// prefab at a Resources path.
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>
        /// Null when no prefab stands at that path.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            return prefab == null ? null : Object.Instantiate(prefab, position, rotation);
        }
    }
}
