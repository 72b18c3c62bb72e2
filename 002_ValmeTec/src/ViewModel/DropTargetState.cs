namespace ValmeTec.ViewModel
{
    /// <summary>
    /// Visual state models for playback drop targeting
    /// </summary>
    public enum DropTargetState { NoDrop, PotentialDropAbove, PotentialDropBelow };
}
