/*
 * Plain data holder pairing a trial account's username and password.
 */
namespace DorlaTor.ViewModel
{
    public class FreeTrialAccount
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
