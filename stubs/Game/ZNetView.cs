// Stand-in for the game's network view component, written from this project's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ties a GameObject to its ZDO: on Awake it takes the ZDO the scene hands it (or makes a new one
/// owned by this peer) unless m_forceDisableInit is set; RPCs go to the ZDO's owner.
/// </summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>While set, views wake without a ZDO (local copies, previews).</summary>
    public static bool m_forceDisableInit;
    /// <summary>The ZDO that the next view to wake takes (ZNetScene sets it for a received object).</summary>
    public static ZDO m_initZDO;

    public bool m_persistent;

    public ZDO m_zdo;
    Dictionary<int, RoutedMethodBase> m_functions;
    int m_functionsFor;

    /// <summary>This view's own handlers (a copied view starts with none).</summary>
    Dictionary<int, RoutedMethodBase> Functions
    {
        get
        {
            if (m_functions == null || m_functionsFor != GetInstanceID())
            {
                m_functions = new Dictionary<int, RoutedMethodBase>();
                m_functionsFor = GetInstanceID();
            }
            return m_functions;
        }
    }

    void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    // ---- RPCs on this object ----
    public void Register<T>(string name, Action<long, T> f) => Functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);

    /// <summary>Calls the method on the owner's copy of this object.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (Functions.TryGetValue(data.m_methodHash, out var f)) f.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}
