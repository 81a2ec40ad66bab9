// Stand-in for the engine's object model (UnityEngine): objects that compare equal to null once
// destroyed, game objects holding components, a transform hierarchy, the engine's simple
// components, and the frame loop (Engine), which is the engine's part of running a game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; }
    public HideFlags hideFlags { get; set; }

    private static bool Alive(Object o) => o is not null && !o.destroyed;
    // A destroyed object equals null, as the engine has it.
    public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Empty here; in Unity it keeps the object through scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }
    public static void DestroyImmediate(Object obj) => Destroy(obj);

    /// <summary>
    /// Destroys at once and calls only OnDestroy; Unity's Destroy waits until after the current
    /// Update loop and calls OnDisable before OnDestroy.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (!Alive(obj)) return;
        if (obj is Component c) { Remove(c); return; }
        var go = (GameObject)obj;
        foreach (Transform child in go.transform) Destroy(child.gameObject);
        foreach (var component in go.components.ToArray()) Remove(component);
        go.transform.SetParent(null);
        go.destroyed = true;
        GameObject.all.Remove(go);
    }

    private static void Remove(Component c)
    {
        c.destroyed = true;
        c.gameObject.components.Remove(c);
        if (c is MonoBehaviour { awoken: true } b) Engine.Call(b, "OnDestroy");
    }

    /// <summary>Copies the object with its children and components (fields copied as they are).</summary>
    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        var copy = Copy(original, parent);
        Engine.Wake(copy);
        return copy;
    }

    private static GameObject Copy(GameObject original, Transform parent)
    {
        // The copy keeps the original's name, where Unity appends "(Clone)", and references into
        // the original are not remapped to the copy as Unity remaps them.
        var copy = new GameObject(original.name, original.transform is RectTransform ? [typeof(RectTransform)] : []) { layer = original.layer };
        copy.active = original.active;
        var t = copy.transform;
        t.SetParent(parent, false);
        (t.localPosition, t.localRotation, t.localScale) = (original.transform.localPosition, original.transform.localRotation, original.transform.localScale);
        foreach (var c in original.components.Where(c => c is not Transform))
        {
            var clone = (Component)c.MemberwiseClone();
            clone.gameObject = copy;
            if (clone is MonoBehaviour b) b.awoken = false;
            copy.components.Add(clone);
        }
        foreach (Transform child in original.transform) Copy(child.gameObject, t);
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = [];
    internal readonly List<Component> components = [];
    internal bool active = true;
    public int layer { get; set; }
    public Transform transform { get; }
    public GameObject gameObject => this;

    /// <summary>
    /// Unity's default name is "New Game Object".
    /// </summary>
    public GameObject(string name = "GameObject", params Type[] types)
    {
        this.name = name;
        transform = (Transform)Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        all.Add(this);
        foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
    }

    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        // Deactivating calls no OnDisable here, unlike Unity.
        active = value;
        if (value) Engine.Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = Attach((Component)Activator.CreateInstance(type, true));
        Engine.Wake(this);
        return c;
    }

    private Component Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Collect(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t) Collect(child);
        }
        Collect(transform);
        return found.ToArray();
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// Setting this calls no OnEnable or OnDisable, unlike Unity.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool awoken;
}

public class Transform : Component, IEnumerable
{
    private readonly List<Transform> children = [];
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; } = Vector3.zero;
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        // Only position and rotation are kept; Unity also adjusts the local scale.
        var (pos, rot) = (position, rotation);
        parent?.children.Remove(this);
        parent = p;
        p?.children.Add(this);
        if (worldPositionStays) SetPositionAndRotation(pos, rot);
    }

    public Vector3 position
    {
        get => parent is null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent is null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 localEulerAngles => localRotation.eulerAngles;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var local = Quaternion.Inverse(rotation) * (p - position);
        var s = lossyScale;
        return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
    }

    // A copy, so a child can be destroyed or moved while its parent's children are walked.
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static float fixedDeltaTime { get; private set; } = 0.02f;
    public static float unscaledTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float dt)
    {
        frameCount++;
        deltaTime = unscaledDeltaTime = fixedDeltaTime = dt;
        time += dt;
        unscaledTime += dt;
    }
}

/// <summary>
/// The engine's part of running a game: each frame advances Time, then calls FixedUpdate, steps
/// the physics, then Update and LateUpdate on every enabled MonoBehaviour of an active object,
/// found by name. An exception is printed and the frame goes on, as the engine does.
/// </summary>
public static class Engine
{
    private static readonly Dictionary<(Type, string), MethodInfo> methods = [];

    public static void Frame(float dt = 0.02f)
    {
        Time.Advance(dt);
        // Runs once per frame, with fixedDeltaTime equal to the frame's step; Unity runs
        // FixedUpdate zero or more times a frame at its own fixed step.
        Run("FixedUpdate");
        Physics.Step(dt);
        Run("Update");
        Run("LateUpdate");
    }

    /// <summary>Destroys every object, as leaving the game would.</summary>
    public static void Reset()
    {
        foreach (var go in GameObject.all.ToArray())
            if (go.transform.parent is null) Object.Destroy(go);
    }

    private static void Run(string message)
    {
        foreach (var b in GameObject.all.ToArray().SelectMany(go => go.components.OfType<MonoBehaviour>().ToArray()))
            if (b != null && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
    }

    internal static void Wake(GameObject go)
    {
        foreach (var b in go.GetComponentsInChildren<MonoBehaviour>())
            if (!b.awoken && b.gameObject.activeInHierarchy) { b.awoken = true; Call(b, "Awake"); }
    }

    internal static void Call(MonoBehaviour b, string message)
    {
        var key = (b.GetType(), message);
        if (!methods.TryGetValue(key, out var method))
            methods[key] = method = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        try { method?.Invoke(b, null); }
        catch (TargetInvocationException e) { Console.WriteLine($"Exception in {key.Item1.Name}.{message}: {e.InnerException}"); }
    }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
}

public class Mesh : Object { }
public class Material : Object { }
public class MeshFilter : Component { }
public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer
{
    public Transform[] bones { get; set; } = [];
    public Transform rootBone { get; set; }
    public Mesh sharedMesh { get; set; }
    public bool updateWhenOffscreen { get; set; }
}

/// <summary>A perspective camera looking down its transform's forward axis.</summary>
public class Camera : Behaviour
{
    /// <summary>
    /// Fixed here; in Unity the field of view is settable (60 by default) and the aspect follows
    /// the screen.
    /// </summary>
    private const float fieldOfView = 60f;
    private const float aspect = 16f / 9f;

    public Vector3 WorldToViewportPoint(Vector3 p)
    {
        var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
        var h = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
        return new Vector3(0.5f + local.x / (h * aspect) * 0.5f, 0.5f + local.y / h * 0.5f, local.z);
    }
}
