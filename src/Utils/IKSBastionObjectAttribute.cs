/*
 * Declares an attribute, usable only on classes, that carries a settable description string.
 */
using System;

namespace TelnoLio.IKS.Utils
{
    /// <summary>
    /// With AllowMultiple left at its default, a class can carry this attribute at most once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class IKSBastionObjectAttribute : Attribute
    {
        public string Description { get; set; }

        public IKSBastionObjectAttribute(string description)
        {
            Description = description;
        }
    }
}
