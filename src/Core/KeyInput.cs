namespace BetterChests.Core;

internal static class KeyInput
{
    // Every input button that went down this frame reads as not pressed for the rest of it, so the
    // game doesn't act on a key the mod used.
    internal static void CancelButtonsPressedThisFrame()
    {
        foreach (var name in ZInput.instance.m_buttons.Keys)
            if (ZInput.GetButtonDown(name)) ZInput.ResetButtonStatus(name);
    }
}
