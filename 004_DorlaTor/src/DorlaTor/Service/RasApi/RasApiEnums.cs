/*
 * Values for connection options: sub-state flags that can be combined bitwise, encryption
 * requirement levels, IPsec cipher choices, compression types and a credentials-update scope.
 */
namespace DorlaTor.Service.RasApi
{
  public enum ConnectionSubState
  {
    None = 0,
    Dormant = 0x1,
    Reconnecting = 0x2,
    Reconnected = 0x2000
  }

  public enum EncryptionType
  {
    None,
    Require,
    RequireMax,
    Optional
  }

  public enum IPSecEncryptionType
  {
    None,
    Des,
    TripleDes,
    Aes128,
    Aes192,
    Aes256,
    Max
  }

  public enum CompressionType
  {
    None = 0,
    Stac = 5,
    Mpp = 6
  }

  public enum CredentialsUpdateStrategy
  {
    None,
    User,
    AllUsers
  }
}
