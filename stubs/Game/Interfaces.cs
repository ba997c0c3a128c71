// Stand-in for the game's interaction interfaces (Hoverable, Interactable, TextReceiver), written from this project's callers.

/// <summary>Something the crosshair can name.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something the player can use.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Receives the text typed into the text input.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
