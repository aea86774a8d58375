namespace RalraLio.core {
    /// <summary>
    /// The server calls the add-in makes; ApiConfig.GetEndPoint turns each into its path.
    /// </summary>
    public enum EndPoints {
        SIGN_IN,
        SIGN_OUT,
        LIST_DATASETS,
        GET_DATASET_INFO,
        DOWNLOAD_DATA,
        GET_DATASET_TYPES,
        GET_APP_VERSION,
        UPLOAD_DATA,
        GET_COLUMN_DATA,
        GET_COLUMN_STATS,
        GET_DATASET_STATS
    }
}
