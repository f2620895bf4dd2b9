namespace Quatetec.Util
{
    /// <summary>
    /// Request names passed as user state through the web client; their ToString() text is what
    /// the completion handlers compare.
    /// </summary>
    public enum EnumCloudActions
    {
        FIND_ALL_FILES,
        FIND_FILE,
        UPLOAD_FILE,
        DOWNLOAD_FILE,
        DELETE_FILE,
        FILE_NOT_FOUND,
        CREATE_APP_FOLDER,
    }
}
