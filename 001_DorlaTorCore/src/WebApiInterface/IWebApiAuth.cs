namespace DorlaTor.Core.WebApiInterface
{
    public interface IWebApiAuth
    {
        string SessionToken { get; }
        string Username { get; }
        string Password { get; }
    }
}
