// Stand-in for the optional Valkyr body mod (assembly LokiValkyr), which the plug-in finds by
// reflection. Only what it looks up: ValkyrArmor.Apply(VisEquipment, LokiValkyrVisual, bool), which
// the plug-in patches at run time, and the visual's Visual body. Added to a player, the armour shows
// a plain body object with a hip bone and applies the player's equipment to it once started.
using UnityEngine;

namespace LokiValkyr
{
    public class LokiValkyrVisual : MonoBehaviour
    {
        public GameObject Visual { get; private set; }

        private void Awake()
        {
            Visual = new GameObject("ValkyrBody");
            Visual.transform.SetParent(transform, false);
            new GameObject("Hips").transform.SetParent(Visual.transform, false);
        }
    }

    public class ValkyrArmor : MonoBehaviour
    {
        private void Start()
        {
            LokiValkyrVisual visual = GetComponent<LokiValkyrVisual>() ?? gameObject.AddComponent<LokiValkyrVisual>();
            Apply(GetComponent<VisEquipment>(), visual, true);
        }

        // Puts the player's equipment on the Valkyr body: the body is shown in place of the player's.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Apply(VisEquipment visEquipment, LokiValkyrVisual visual, bool force)
        {
            if (visEquipment != null && visual != null && visual.Visual != null)
                visual.Visual.SetActive(true);
        }
    }
}
