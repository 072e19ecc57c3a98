// Stand-in for the mod loader's module base class (ETGModule) and its main behaviour (ETGModMainBehaviour).
using UnityEngine;

/// <summary>A mod's entry class: the loader constructs it, calls Init, then Start, and Exit on quit.</summary>
public abstract class ETGModule
{
    public abstract void Init();
    public abstract void Start();
    public abstract void Exit();
}

/// <summary>The loader's behaviour on its own object, created before the modules' Start.</summary>
public class ETGModMainBehaviour : MonoBehaviour
{
    public static ETGModMainBehaviour Instance;
}
