using System;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Dependent Property Attribute. Attach this attribute to a method or a property based on another property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public class DependsOnPropertyAttribute : DependsOnAttribute
    {
        /// <summary>
        /// Name of the property this method or property depends on.
        /// </summary>
        public DependsOnPropertyAttribute(string propertyName) : base(propertyName)
        {
        }
    }
}
