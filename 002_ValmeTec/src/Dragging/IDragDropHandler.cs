using System.Linq;

namespace ValmeTec.Dragging
{
    /// <summary>
    /// Reponsible for attempting to move the model object from one index to another. DO NOT fire any events!
    /// </summary>
    public interface IDragDropHandler
    {
        /// <summary>
        /// Move an item and check it's possible to move! INSERTING AT END WILL BE (INSERT COUNT-1)!! not Count
        /// </summary>
        void HandleMoveIndex(int removeIndex, int insertIndex);
    }
}
