// Stand-in for the game's item book UI (AmmonomiconController): its collection of encounter icons.
using UnityEngine;

public class AmmonomiconController : MonoBehaviour
{
    static AmmonomiconController m_instance;

    public tk2dSpriteCollectionData EncounterIconCollection;

    /// <summary>The ammonomicon, loaded (made with its empty icon collection) when first needed.</summary>
    public static AmmonomiconController ForceInstance
    {
        get
        {
            if (!m_instance)
            {
                GameObject go = new GameObject("Ammonomicon");
                m_instance = go.AddComponent<AmmonomiconController>();
                m_instance.EncounterIconCollection = go.AddComponent<tk2dSpriteCollectionData>();
            }
            return m_instance;
        }
    }
}
