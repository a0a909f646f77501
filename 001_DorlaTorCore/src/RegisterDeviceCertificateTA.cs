/*
 * JSON request shape carrying a CSR string under "csrBase64" and activation data holding an email.
 */
using Newtonsoft.Json;

public class RegisterDeviceCertificateTA
{
    [JsonProperty("csrBase64")]
    public string Csr { get; set; }

    [JsonProperty("activationData")]
    public ActivationData ActivationData { get; set; }
}

public class ActivationData
{
    [JsonProperty("email")]
    public string Email { get; set; }
}
