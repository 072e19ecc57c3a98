// Stand-in for the game's shader cache (ShaderCache) and depth sorting (DepthLookupManager).
using UnityEngine;

public static class ShaderCache
{
    public static Shader Acquire(string shaderName) { return Shader.Find(shaderName); }
}

public static class DepthLookupManager
{
    /// <summary>Registers a renderer for depth sorting; nothing is drawn in the stand-in, so there is nothing to sort.</summary>
    public static void ProcessRenderer(Renderer r) { }
}
