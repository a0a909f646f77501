/*
 * Lists the actions a traffic event can carry; None is the default value 0.
 */
namespace DorlaTor.Core.Snowplow;

public enum SnowplowTrafficActionType
{
    None,
    Allow,
    Block,
    Warn,
    WarnProceed,
    MalwareBlock
}
