/*
 * Receives each named provider's readiness: inactive, updating or up to date.
 */
namespace DorlaTor.Core.Connectivity;

public interface IConnectionDecisionEvaluator
{
    void UpdateProviderState(string providerName, ProviderReadiness state);
}

public enum ProviderReadiness
{
    Inactive,
    Updating,
    UpToDate
}
