// Stand-in for the optional VRM avatar mod (assembly EnhancedValheimVRM), which the plug-in finds by
// reflection. Only what it looks up: VrmController.FindInstance(Player), IsDisplayed, IsCorpse and
// GetGameObject(). Added to a player, the controller shows a plain avatar object in place of the
// player's body, with a hip bone; nothing is rendered.
using UnityEngine;

namespace EnhancedValheimVRM
{
    public class VrmController : MonoBehaviour
    {
        private GameObject m_avatar;

        public bool IsDisplayed => m_avatar != null && m_avatar.activeInHierarchy;

        public bool IsCorpse => GetComponent<Player>() == null;

        public static VrmController FindInstance(Player player)
        {
            return player != null ? player.GetComponent<VrmController>() : null;
        }

        public GameObject GetGameObject()
        {
            return m_avatar;
        }

        private void Awake()
        {
            m_avatar = new GameObject("VRM");
            m_avatar.transform.SetParent(transform, false);
            new GameObject("J_Bip_C_Hips").transform.SetParent(m_avatar.transform, false);
        }
    }
}
