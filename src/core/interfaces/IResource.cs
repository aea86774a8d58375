namespace RalraLio.core.interfaces {
    /// <summary>
    /// A thing fetched from the server: usable only while IsValid() is true; otherwise ErrorDesc
    /// says why, and IsTokenDirty tells the caller that the login has to be renewed.
    /// </summary>
    public interface IResource {
        string ErrorDesc { get; set; }
        bool IsTokenDirty { get; set; }
        bool IsValid();
        void Reset();
    }
}
