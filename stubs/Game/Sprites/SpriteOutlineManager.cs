// Stand-in for the game's sprite outlines (SpriteOutlineManager): an outline is a child sprite behind the sprite.
using UnityEngine;

public static class SpriteOutlineManager
{
    public enum OutlineType { NORMAL }

    const string OutlineName = "BraveOutlineSprite";

    /// <summary>
    /// This stub ignores outlineColor, luminanceCutoff and outlineType and adds one plain copy of
    /// the sprite, while the game tints its outline in outlineColor.
    /// </summary>
    public static void AddOutlineToSprite(tk2dBaseSprite targetSprite, Color outlineColor, float zOffset, float luminanceCutoff = 0f, OutlineType outlineType = OutlineType.NORMAL)
    {
        GameObject go = new GameObject(OutlineName);
        tk2dSprite outline = go.AddComponent<tk2dSprite>();
        outline.SetSprite(targetSprite.Collection, targetSprite.spriteId);
        go.transform.parent = targetSprite.transform;
        go.transform.localPosition = new Vector3(0, 0, zOffset);
    }

    public static bool HasOutline(tk2dBaseSprite targetSprite) { return Find(targetSprite) != null; }

    public static void RemoveOutlineFromSprite(tk2dBaseSprite targetSprite, bool deparent = false)
    {
        for (Transform t = Find(targetSprite); t != null; t = Find(targetSprite))
        {
            if (deparent) t.parent = null;
            Object.DestroyImmediate(t.gameObject);
        }
    }

    static Transform Find(tk2dBaseSprite s)
    {
        for (int i = 0; i < s.transform.childCount; i++) if (s.transform.GetChild(i).gameObject.name == OutlineName) return s.transform.GetChild(i);
        return null;
    }
}
