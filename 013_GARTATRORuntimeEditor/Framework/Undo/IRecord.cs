namespace GARTATRO.Undo
{
    /// <summary>One undoable change: Undo reverts it, Redo applies it again.</summary>
    public interface IRecord
    {
        void Undo();
        void Redo();
    }
}
