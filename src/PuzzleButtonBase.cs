namespace BigPuzzleSDK;

/// <summary>Base for the SDK's buttons: carries the hook run when the button is pressed.</summary>
public class PuzzleButtonBase(System.IntPtr ptr) : MonoBehaviour(ptr)
{
    /// <summary>
    /// Set by the SDK and run when the button is pressed; it may be null.
    /// </summary>
    internal System.Action pressedHook;
}
