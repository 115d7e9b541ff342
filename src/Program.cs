namespace RenlaZo;

// What a stage resolved to.
public enum PatchOutcome
{
    Ready,
    PatcherUpdated,
}
