// Stand-in for the game's settings-GUI gamepad glyph choices, written from this project's callers.
namespace Valheim.SettingsGui
{
    /// <summary>Which controller family's button pictures the settings ask for.</summary>
    public enum GamepadGlyphs
    {
        Auto,
        Xbox,
        PS,
        Switch,
    }

    /// <summary>The kind of controller plugged in.</summary>
    public enum GamepadType
    {
        None,
        Xbox,
        PS4,
        PS5,
        SwitchPro,
        Switch_JoyCons,
        Switch_JoyCons_Single,
        Generic,
    }
}
