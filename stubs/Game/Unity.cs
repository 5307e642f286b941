// Stands in for UnityEngine: game objects with components, transforms and the math the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;

    /// <summary>
    /// True for any non-null reference; Unity also answers false once the object has been
    /// destroyed.
    /// </summary>
    public static implicit operator bool(Object obj) => obj is not null;

    // Like Unity, the copy gets fresh components of the prefab's types, each woken by AddComponent.
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copy = new GameObject(original.name);
        // Only the top object's component types are copied: children and field values are left
        // behind and the rotation is ignored, whereas Unity clones the whole hierarchy with its
        // serialized fields.
        foreach (var component in original.components) { copy.AddComponent(component.GetType()); }
        copy.transform.position = position;
        return copy;
    }

    public static T[] FindObjectsOfType<T>() where T : Component =>
        GameObject.all.Select(o => o.GetComponent<T>()).Where(c => c != null).ToArray();
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    public readonly Transform transform;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this, name = name };
        all.Add(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // Unity calls Awake as the component is added.
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        component.name = name;
        components.Add(component);
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        return component;
    }

    public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

    public Component GetComponentInChildren(Type type) =>
        GetComponent(type) ?? transform.children.Select(c => c.gameObject.GetComponentInChildren(type)).FirstOrDefault(c => c != null);
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => gameObject.GetComponent(type);
    public T GetComponentInChildren<T>() where T : Component => (T)gameObject.GetComponentInChildren(typeof(T));
    // Every object here is active, so includeInactive changes nothing.
    public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type);
}

public class MonoBehaviour : Component { }

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform _parent;
    public Vector3 position;

    public Transform parent
    {
        get => _parent;
        set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); }
    }

    public Transform Find(string path) =>
        path.Split('/').Aggregate(this, (at, step) => at?.children.FirstOrDefault(c => c.name == step));
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
}

public struct Quaternion
{
    public static Quaternion identity => default;
}

public static class Random
{
    private static readonly System.Random random = new();

    // Draws in the cube until the point falls inside the unit sphere.
    public static Vector3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var p = new Vector3(Next(), Next(), Next());
                if (p.x * p.x + p.y * p.y + p.z * p.z <= 1f) { return p; }
            }
        }
    }

    private static float Next() => (float)(random.NextDouble() * 2 - 1);
}

public sealed class Sprite : Object { }
