namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// Data that belongs to one user, so a cache can tell whose it is.
    /// </summary>
    public interface IUserSpecific
    {
        string Username { get; }
    }
}
