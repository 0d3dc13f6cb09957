/*
 * Abstraction for showing a notification with a title and message text.
 */
namespace SF3Patcher.Services
{
    public interface INotifyService
    {
        void Notify(string title, string text);
    }
}
