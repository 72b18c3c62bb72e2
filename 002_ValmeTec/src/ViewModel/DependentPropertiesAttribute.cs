/*
 * Attribute placed on a property that lists the names of properties to notify after it.
 */
using System;

namespace ValmeTec.ViewModel
{
    public class DependentPropertiesAttribute : Attribute
    {
        private readonly string[] dependentProperties;

        public DependentPropertiesAttribute(params string[] dp)
        {
            // With no arguments the array is empty.
            dependentProperties = dp;
        }

        public string[] Properties
        {
            get { return dependentProperties; }
        }
    }
}
