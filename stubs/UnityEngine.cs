// Stand-in for the Unity engine: only the members that the plug-in and its host call. Adding a
// component runs its Awake and destroying it runs its OnDestroy, as the engine does when a mod
// loader starts and stops a plug-in. Images are decoded for real by StbImageSharp.
using System;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine;

public class Object
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    internal static void Call(object target, string message) => target.GetType().GetMethod(message, Instance, null, Type.EmptyTypes, null)?.Invoke(target, null);

    public static void Destroy(Object obj)
    {
        if (obj is MonoBehaviour) Call(obj, "OnDestroy");
    }
}

public class MonoBehaviour : Object { }

public sealed class GameObject : Object
{
    public MonoBehaviour AddComponent(Type componentType)
    {
        var component = (MonoBehaviour)Activator.CreateInstance(componentType);
        Call(component, "Awake");
        return component;
    }
}

public static class Debug
{
    public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public override string ToString() => $"(x:{x}, y:{y}, width:{width}, height:{height})";
}

public enum TextureFormat { RGBA32 = 4 }

public enum TextureWrapMode { Repeat, Clamp }

public class Texture2D : Object
{
    public int width, height;
    public TextureWrapMode wrapMode;
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
}

public static class ImageConversion
{
    /// <summary>Decodes a PNG or JPEG and sizes the texture to it; false when the data can't be decoded.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        tex.width = image.Width; tex.height = image.Height;
        return true;
    }
}

public sealed class Sprite : Object
{
    public Rect rect { get; private set; }
    public float pixelsPerUnit { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { rect = rect, pixelsPerUnit = pixelsPerUnit };
}
