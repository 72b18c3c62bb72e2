/*
 * Whether a dragged item would land above or below the target, or not drop.
 */
namespace ValmeTec.ViewModel
{
    public enum DropTargetState
    {
        NoDrop,
        PotentialDropAbove,
        PotentialDropBelow
    }
}
