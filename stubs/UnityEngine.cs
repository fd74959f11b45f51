// Stand-in for the Unity engine: Object with Unity's null check (a destroyed object == null),
// MonoBehaviour with enabled, Time, and Time.Step, the host's frame: time moves on and each enabled
// behaviour that is still alive gets its Update.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    private bool m_destroyed;

    public static void Destroy(Object obj) => obj.m_destroyed = true;

    public static T FindObjectOfType<T>() where T : Object
        => MonoBehaviour.s_live.OfType<T>().FirstOrDefault(o => o != null);

    public static bool operator ==(Object a, Object b) => IsAlive(a) ? ReferenceEquals(a, b) : !IsAlive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o && this == o;
    public override int GetHashCode() => base.GetHashCode();

    private static bool IsAlive(Object o) => o is not null && !o.m_destroyed;
}

public class MonoBehaviour : Object
{
    internal static readonly List<MonoBehaviour> s_live = new();

    public bool enabled = true;

    public MonoBehaviour() => s_live.Add(this);
}

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }

    /// <summary>
    ///  宿主走一帧：时间前进 deltaTime，再给每个启用且未销毁的行为调用 Update。
    /// </summary>
    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        time += deltaTime;
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var behaviour in MonoBehaviour.s_live.ToArray())
        {
            if (behaviour != null && behaviour.enabled)
                behaviour.GetType().GetMethod("Update", Flags, null, System.Type.EmptyTypes, null)?.Invoke(behaviour, null);
        }
    }
}
