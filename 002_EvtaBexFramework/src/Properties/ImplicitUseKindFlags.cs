using System;

// ReSharper disable once CheckNamespace
namespace EvtaBex.Framework.Properties
{
    /// <summary>
    /// Specify how symbol is used.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>
        /// Indicates implicit access.
        /// </summary>
        Access = 1,

        /// <summary>
        /// Indicates implicit assignment.
        /// </summary>
        Assign = 2,

        /// <summary>
        /// Indicates implicit instantiation with fixed constructor signature.
        /// E.g. attribute constructors must have fixed signature.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Indicates implicit instantiation with any constructor.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }
}
