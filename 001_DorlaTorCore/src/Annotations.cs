/*
 * Flag enums for implicit use: the Default kind is 7 (Access 1, Assign 2 and fixed-signature
 * instantiation 4), and WithMembers is 3 (Itself 1, Members 2).
 */
namespace DorlaTor.Core;

[Flags]
public enum ImplicitUseKindFlags
{
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8,
}

[Flags]
public enum ImplicitUseTargetFlags
{
    Default = Itself,
    Itself = 1,
    Members = 2,
    WithMembers = Itself | Members,
}
