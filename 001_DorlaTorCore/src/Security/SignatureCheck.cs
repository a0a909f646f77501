/*
 * Defines internal option enums for signature checking. UnionChoice and UiChoice start at 1, so
 * their default value 0 matches no member, while RevocationCheckFlags, StateAction and UIContext
 * each have a member for 0.
 */
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace DorlaTor.Core.Security
{
    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    };

    enum UnionChoice
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Cert
    };

    enum UiChoice
    {
        All = 1,
        NoUI,
        NoBad,
        NoGood
    };

    enum RevocationCheckFlags
    {
        None = 0,
        WholeChain
    };

    enum StateAction
    {
        Ignore = 0,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush
    };

    enum UIContext
    {
        Execute = 0,
        Install = 1
    };
}
