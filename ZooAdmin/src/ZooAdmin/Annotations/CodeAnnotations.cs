using System;

namespace ZooAdmin.Annotations
{
    /// <summary>
    /// Specifies how method, constructor invocation, or property access
    /// over given symbol implicitly evaluates to "used".
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// By default it is expected that method, constructor invocation, or property access
        /// expression over marked symbol is evaluted explicitly e.g. by explicit call into code,
        /// and otherwise symbol is not used (e.g. can be eliminated).
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>Method access, constructor invocation, or property get access implicitly evalutes to "used".</summary>
        Access = 1,

        /// <summary>Property set access, field write access expression over marked symbol implicitly evalutes to "used".</summary>
        Assign = 2,

        /// <summary>Instances of marked type created with "new" expressions with any suitable constructor are considered as "used".</summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>Instances of marked type created with any "new" expressions including the expressions which can be resolved to any, not only fixed signature, constructor are considered as "used".</summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    /// <summary>
    /// Specifies for wich type elements of the marked type are used implicitly.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>Elements of the marked type used implicitly regardless its target framework members.</summary>
        Default = Itself,

        /// <summary>Elements of the marked type only are used implicitly in assemblies targeted to specific framework (and its subsequent versions).</summary>
        Itself = 1,

        /// <summary>Member elements of the marked type are used implicitly in code targeted to specific framework (and its subsequent versions).</summary>
        Members = 2,

        /// <summary>Elements of the marked type itself or its member elements are used implicitly in code targeted to specific framework (and its subsequent versions).</summary>
        WithMembers = Itself | Members
    }
}
