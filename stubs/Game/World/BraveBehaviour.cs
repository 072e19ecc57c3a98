// Stand-in for the host game's base behaviour classes (BraveBehaviour with its component shortcuts, GameActor,
// DungeonPlaceableBehaviour), the interactable marker interface and the game's small extension methods.
using System;
using Dungeonator;
using UnityEngine;

public class BraveBehaviour : MonoBehaviour
{
    /// <summary>
    /// This stub calls GetComponent on every access, while the game caches each lookup, so here a
    /// component added later is still found.
    /// </summary>
    public tk2dBaseSprite sprite { get { return GetComponent<tk2dBaseSprite>(); } }
    public Renderer renderer { get { return GetComponent<Renderer>(); } }
    public SpeculativeRigidbody specRigidbody { get { return GetComponent<SpeculativeRigidbody>(); } }
    public HealthHaver healthHaver { get { return GetComponent<HealthHaver>(); } }
    public AIBulletBank bulletBank { get { return GetComponent<AIBulletBank>(); } }
    public EncounterTrackable encounterTrackable { get { return GetComponent<EncounterTrackable>(); } }

    protected virtual void OnDestroy() { }
}

public class GameActor : BraveBehaviour
{
    public virtual Vector2 CenterPosition { get { return transform.position; } }
}

public class DungeonPlaceableBehaviour : BraveBehaviour { }

public interface IPlayerInteractable { }

public static class BraveExtensions
{
    public static T GetOrAddComponent<T>(this GameObject obj) where T : Component
    {
        T c = obj.GetComponent<T>();
        return c != null ? c : obj.AddComponent<T>();
    }

    public static Vector2 XY(this Vector3 vector) { return new Vector2(vector.x, vector.y); }

    public static Vector3 Quantize(this Vector3 vec, float unit)
    {
        return new Vector3(Mathf.RoundToInt(vec.x / unit) * unit, Mathf.RoundToInt(vec.y / unit) * unit, Mathf.RoundToInt(vec.z / unit) * unit);
    }

    /// <summary>Degrees counterclockwise from the +x axis.</summary>
    public static float ToAngle(this Vector2 vector) { return Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg; }

    public static IntVector2 ToIntVector2(this Vector2 vector) { return new IntVector2(Mathf.FloorToInt(vector.x), Mathf.FloorToInt(vector.y)); }

    public static RoomHandler GetAbsoluteRoom(this Vector2 vector)
    {
        return GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(vector.ToIntVector2());
    }
}
