namespace SF3Patcher
{
    /// <summary>
    /// type of image you want to export
    /// </summary>
    public enum FileType
    {
        /// <summary>
        /// binary image (2,352 bytes per sector)
        /// </summary>
        BINARY,

        /// <summary>
        /// Motorola byte order image (2,352 bytes per sector)
        /// </summary>
        MOTOROLA,

        /// <summary>
        /// AIFF (audio only)
        /// </summary>
        AIFF,

        /// <summary>
        /// Wave (audio only)
        /// </summary>
        WAVE,

        /// <summary>
        /// MP3 (audio only)
        /// </summary>
        MP3
    }
}
