namespace dorvefen.crossplatform.core.Constants
{
    /// <summary>
    /// Where a moved device goes relative to the target device of the tree.
    /// </summary>
    public enum ReorderActions
    {
        ADD_AS_PARENT,
        ADD_AS_CHILD,
        MOVE_BEFORE,
        MOVE_AFTER
    }
}
