// Stand-in for the game's 2D sprite toolkit (tk2d): sprite collections with their sprite definitions, the
// collection size, and sprites (tk2dBaseSprite, tk2dSprite) showing one definition of a collection.
using System.Collections.Generic;
using UnityEngine;

public class tk2dSpriteDefinition
{
    public string name;
    public Material material;
    public Vector2[] uvs;
    /// <summary>Corners in world units from the sprite's origin: bottom left, bottom right, top left, top right.</summary>
    public Vector3 position0, position1, position2, position3;
}

public class tk2dSpriteCollectionSize
{
    public float pixelsPerMeter;

    public static tk2dSpriteCollectionSize PixelsPerMeter(float pixelsPerMeter)
    {
        tk2dSpriteCollectionSize s = new tk2dSpriteCollectionSize();
        s.pixelsPerMeter = pixelsPerMeter;
        return s;
    }
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public FilterMode textureFilterMode;

    /// <summary>The index of the definition with that name, -1 when there is none.</summary>
    public int GetSpriteIdByName(string name)
    {
        for (int i = 0; i < spriteDefinitions.Length; i++) if (spriteDefinitions[i] != null && spriteDefinitions[i].name == name) return i;
        return -1;
    }
}

public class tk2dBaseSprite : BraveBehaviour
{
    public enum Anchor { LowerCenter, MiddleCenter }

    private tk2dSpriteCollectionData collection;
    private int _spriteId;
    private List<tk2dBaseSprite> attachedRenderers = new List<tk2dBaseSprite>();
    public bool depthUsesTrimmedBounds;

    public tk2dSpriteCollectionData Collection { get { return collection; } }
    public int spriteId { get { return _spriteId; } }
    public float HeightOffGround { get; set; }
    public bool IsPerpendicular { get; set; }

    public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
    {
        collection = newCollection;
        _spriteId = newSpriteId;
    }

    public tk2dSpriteDefinition GetCurrentSpriteDef()
    {
        return collection != null && _spriteId >= 0 && _spriteId < collection.spriteDefinitions.Length ? collection.spriteDefinitions[_spriteId] : null;
    }

    Vector2 CenterOffset { get { tk2dSpriteDefinition d = GetCurrentSpriteDef(); return d == null ? Vector2.zero : (Vector2)((d.position0 + d.position3) / 2f); } }
    Vector2 BottomCenterOffset { get { tk2dSpriteDefinition d = GetCurrentSpriteDef(); return d == null ? Vector2.zero : new Vector2((d.position0.x + d.position1.x) / 2f, d.position0.y); } }

    public Vector2 WorldCenter { get { return (Vector2)transform.position + CenterOffset; } }
    public Vector2 WorldBottomCenter { get { return (Vector2)transform.position + BottomCenterOffset; } }

    /// <summary>Moves the sprite so that its anchor point is at the position.</summary>
    public void PlaceAtPositionByAnchor(Vector3 position, Anchor anchor)
    {
        Vector2 offset = anchor == Anchor.LowerCenter ? BottomCenterOffset : CenterOffset;
        transform.position = position - (Vector3)offset;
    }

    /// <summary>Keeps the attached sprite's depth in step with this one.</summary>
    public void AttachRenderer(tk2dBaseSprite attachment)
    {
        if (!attachedRenderers.Contains(attachment)) attachedRenderers.Add(attachment);
    }

    /// <summary>Depth from the ground position and the height off the ground; attached sprites follow.</summary>
    public void UpdateZDepth()
    {
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, p.y, p.y - HeightOffGround);
        foreach (tk2dBaseSprite a in attachedRenderers) if (a) a.UpdateZDepth();
    }
}

public class tk2dSprite : tk2dBaseSprite { }
