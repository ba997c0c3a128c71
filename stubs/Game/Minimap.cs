// Stand-in for the game's map and its pins, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The map: its pins, whether it is open, whether a pin name is being typed.</summary>
public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public bool m_animate;
        public bool m_doubleSize;
    }

    public static Minimap instance;

    public List<PinData> m_pins = new List<PinData>();
    public bool m_open;
    public bool m_inTextInput;

    void Awake()
    {
        instance = this;
        m_pins = new List<PinData>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance != null && instance.m_open;
    public static bool InTextInput() => instance != null && instance.m_inTextInput;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        // The pin's m_icon stays null here. The game's map sets the sprite that belongs to the pin
        // type.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
