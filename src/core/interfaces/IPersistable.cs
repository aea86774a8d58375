namespace RalraLio.core.interfaces {
    /// <summary>
    /// A thing kept in Storage between runs of the add-in.
    /// </summary>
    public interface IPersistable {
        bool Persist();
        bool LoadFromStore();
        void DetachStore();
    }
}
