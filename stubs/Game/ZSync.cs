// Stand-in for the game's transform and animation sync components, written from this project's callers.
using UnityEngine;

/// <summary>Keeps a networked object's transform in its ZDO.</summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();

    void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_syncPosition) zdo.SetPosition(transform.position);
        if (m_syncRotation) zdo.SetRotation(transform.rotation);
    }
}

/// <summary>Forwards animation values to the object's Animator.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    void Awake()
    {
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
    }

    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

}
