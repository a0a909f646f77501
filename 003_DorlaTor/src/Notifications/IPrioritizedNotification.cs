namespace DorlaTor.Helpers
{
    /// <summary>
    /// Implemented by balloon data contexts; higher priority may replace a shown balloon.
    /// </summary>
    interface IPriorityBaloon
    {
        BaloonPriorities BaloonPriority { get; }
    }

    /// <summary>
    /// Balloon priorities, lowest first.
    /// </summary>
    public enum BaloonPriorities
    {
        Low,
        Normal,
        High
    }
}
