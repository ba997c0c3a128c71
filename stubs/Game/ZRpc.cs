// Stand-in for the game's RPC argument packing, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Writes call arguments into a package and reads them back by the handler's parameter types.</summary>
public static class ZRpc
{
    /// <summary>
    /// The game's ZRpc is an object per peer connection that also registers handlers and sends
    /// calls over its socket. This stub keeps only the static argument packing and sends nothing.
    /// </summary>
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (object p in parameters) Write(pkg, p);
    }

    static void Write(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); return;
            case uint v: pkg.Write(v); return;
            case long v: pkg.Write(v); return;
            case float v: pkg.Write(v); return;
            case double v: pkg.Write(v); return;
            case bool v: pkg.Write(v); return;
            case byte v: pkg.Write(v); return;
            case short v: pkg.Write(v); return;
            case string v: pkg.Write(v); return;
            case byte[] v: pkg.Write(v); return;
            case ZPackage v: pkg.Write(v); return;
            case Vector3 v: pkg.Write(v); return;
            case Quaternion v: pkg.Write(v); return;
            case ZDOID v: pkg.Write(v); return;
            case Enum v: pkg.Write(Convert.ToInt32(v)); return;
            case string[] v:
                pkg.Write(v.Length);
                foreach (string s in v) pkg.Write(s);
                return;
            case List<string> v:
                pkg.Write(v.Count);
                foreach (string s in v) pkg.Write(s);
                return;
        }
        MethodInfo m = p?.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) });
        if (m == null) throw new ArgumentException("Can't send a " + (p?.GetType().Name ?? "null") + " in an RPC");
        var sub = new ZPackage();
        m.Invoke(p, new object[] { sub });
        pkg.Write(sub);
    }

    public static object Read(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(short)) return pkg.ReadShort();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        if (t == typeof(string[]) || t == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return t == typeof(string[]) ? (object)list.ToArray() : list;
        }
        object obj = Activator.CreateInstance(t);
        ZPackage sub = pkg.ReadPackage();
        MethodInfo m = t.GetMethod("Deserialize", new[] { typeof(ZPackage) })
            ?? t.GetMethod("Deserialize", new[] { typeof(ZPackage).MakeByRefType() });
        if (m == null) throw new ArgumentException("Can't read a " + t.Name + " from an RPC");
        m.Invoke(obj, new object[] { sub });
        return obj;
    }
}

/// <summary>A registered RPC handler that reads its own arguments.</summary>
public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, ZPackage pkg);
    protected static T Arg<T>(ZPackage pkg) => (T)ZRpc.Read(typeof(T), pkg);
}

public class RoutedMethod : RoutedMethodBase
{
    readonly Action<long> m_action;
    public RoutedMethod(Action<long> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender);
}

public class RoutedMethod<T> : RoutedMethodBase
{
    readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender, Arg<T>(pkg));
}

public class RoutedMethod<T, U> : RoutedMethodBase
{
    readonly Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        T a = Arg<T>(pkg);
        U b = Arg<U>(pkg);
        m_action(sender, a, b);
    }
}

public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    readonly Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        T a = Arg<T>(pkg);
        U b = Arg<U>(pkg);
        V c = Arg<V>(pkg);
        m_action(sender, a, b, c);
    }
}

public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    readonly Action<long, T, U, V, B> m_action;
    public RoutedMethod(Action<long, T, U, V, B> action) { m_action = action; }
    public override void Invoke(long sender, ZPackage pkg)
    {
        T a = Arg<T>(pkg);
        U b = Arg<U>(pkg);
        V c = Arg<V>(pkg);
        B d = Arg<B>(pkg);
        m_action(sender, a, b, c, d);
    }
}
