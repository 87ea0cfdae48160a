using System;

namespace EvtaBex.Framework.Properties
{
    /// <summary>
    /// Specify what volatile pieces of code are used.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default refers to Itself, declared on the next line; C# enums allow this forward
        /// reference, and both equal 1.
        /// </summary>
        Default = Itself,
        Itself = 1,
        /// <summary>
        /// Members of entity marked with attribute are considered used.
        /// </summary>
        Members = 2,
        /// <summary>
        /// Entity marked with attribute and all its members are considered used.
        /// </summary>
        WithMembers = Itself | Members
    }
}
