/*
 * Applies a list move given as the index removed and the index inserted at.
 */
namespace ValmeTec.Dragging
{
    public interface IDragDropHandler
    {
        void HandleMoveIndex(int removeIndex, int insertIndex);
    }
}
