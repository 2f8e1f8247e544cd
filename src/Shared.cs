/*
 * Contracts for held items that can be sent to a position, and for synced values stepped while
 * Alive.
 */
using UnityEngine;

namespace BigPuzzleSDK;

public interface ISavedHeld
{
    void SendTo(Vector3 position);
    bool SavesOnReload { get; }
    ulong ItemId { get; }
    MonoBehaviour Owner { get; }
    bool CountsAsHeld();
}

internal interface ISyncedVar
{
    bool Alive { get; }
    void Step();
}
