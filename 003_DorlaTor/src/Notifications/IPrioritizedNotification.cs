using iotCLUR0jHpbFhtDMBw;
namespace Notifications
{
    /// <summary>
    /// Implemented by balloon data contexts; higher priority may replace a shown balloon.
    /// </summary>
    interface IPrioritizedNotification
    {
        BalloonPriority BaloonPriority { get; }
    }
}
