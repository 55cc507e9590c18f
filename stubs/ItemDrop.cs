// Stand-in for the game's ItemDrop component: the item data that a food's prefab carries, with
// the fields that the plugin sets.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public int m_maxStackSize;
            public float m_weight;
            public Sprite[] m_icons;

            // Stands in for the copy that Unity makes of a prefab's data when the prefab is cloned.
            public SharedData Clone() { return (SharedData)MemberwiseClone(); }
        }
    }
}
