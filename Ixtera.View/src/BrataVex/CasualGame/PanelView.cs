/*
 * Mirrors this object's active state onto a list of other panels: enabling it switches each of
 * them on, and disabling it switches each of them off.
 */
using UnityEngine;

namespace BrataVex.CasualGame
{
	public class PanelView : MonoBehaviour
	{
        [SerializeField]
        private GameObject[] otherPanels;

        public void OnEnable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(true);
            }
        }

        public void OnDisable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(false);
            }
        }
    }
}
