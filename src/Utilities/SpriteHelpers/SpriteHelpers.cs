using System;
using UnityEngine;

namespace CyreRex.Utilities.SpriteHelpers
{
    public static class SpriteHelpers
    {
        /// <summary>
        /// Makes a sprite collection on a new object (a child of parentObject when given) with one
        /// sprite definition for each name, drawn from its region of the texture. Regions are in
        /// pixels measured from the top of the texture, anchors in pixels from the region's top
        /// left corner; the size gives the pixels per world unit. trimRects and rotated are not
        /// used (the only caller passes null).
        /// </summary>
        public static tk2dSpriteCollectionData SpriteCollectionGenerator_CreateFromTexture(GameObject parentObject, Texture texture, tk2dSpriteCollectionSize size, Vector2 textureDimensions, string[] names, Rect[] regions, Rect[] trimRects, Vector2[] anchors, bool[] rotated, string shaderName)
        {
            GameObject obj = new GameObject("SpriteCollection");
            if (parentObject != null) obj.transform.parent = parentObject.transform;
            tk2dSpriteCollectionData collection = obj.AddComponent<tk2dSpriteCollectionData>();

            Material material = new Material(ShaderCache.Acquire(shaderName));
            material.SetTexture("_MainTex", texture);

            collection.spriteDefinitions = new tk2dSpriteDefinition[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                Rect r = regions[i];
                float u0 = r.x / textureDimensions.x, u1 = (r.x + r.width) / textureDimensions.x;
                float v1 = 1.0f - r.y / textureDimensions.y, v0 = 1.0f - (r.y + r.height) / textureDimensions.y;
                // Corners in world units, bottom left, bottom right, top left, top right, with the
                // anchor at the origin.
                float x0 = -anchors[i].x / size.pixelsPerMeter, x1 = x0 + r.width / size.pixelsPerMeter;
                float y1 = anchors[i].y / size.pixelsPerMeter, y0 = y1 - r.height / size.pixelsPerMeter;

                tk2dSpriteDefinition definition = new tk2dSpriteDefinition();
                definition.name = names[i];
                definition.material = material;
                definition.uvs = new Vector2[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u0, v1), new Vector2(u1, v1) };
                definition.position0 = new Vector3(x0, y0, 0);
                definition.position1 = new Vector3(x1, y0, 0);
                definition.position2 = new Vector3(x0, y1, 0);
                definition.position3 = new Vector3(x1, y1, 0);
                collection.spriteDefinitions[i] = definition;
            }
            return collection;
        }

        /// <summary>
        /// Adds the named sprite of the collection to the game's ammonomicon icon collection, so
        /// that an item whose AmmonomiconSprite is that name shows it. Nothing is added when the
        /// collection has no such sprite or the icons already have it.
        /// </summary>
        public static void AddSpriteToAmmonomicon(tk2dSpriteCollectionData collection, string spriteName)
        {
            tk2dSpriteCollectionData icons = AmmonomiconController.ForceInstance.EncounterIconCollection;
            tk2dSpriteDefinition definition = Array.Find(collection.spriteDefinitions, d => d != null && d.name == spriteName);
            if (definition == null)
            {
                Console.WriteLine("SpriteHelpers.AddSpriteToAmmonomicon(): Sprite not found in collection! Name='" + spriteName + "'");
                return;
            }
            if (Array.Exists(icons.spriteDefinitions, d => d != null && d.name == spriteName)) return;
            Array.Resize(ref icons.spriteDefinitions, icons.spriteDefinitions.Length + 1);
            icons.spriteDefinitions[icons.spriteDefinitions.Length - 1] = definition;
        }
    }
}
