namespace SF3Patcher.Views
{
    /// <summary>
    /// How MainPage.Message draws its text: Error draws it in the error colour.
    /// </summary>
    public enum MessageType
    {
        Normal,
        Error
    }
}
