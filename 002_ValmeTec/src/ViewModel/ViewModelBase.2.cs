/*
 * Raises property-change notifications and then, by reflection, also raises every property that a
 * DependentPropertiesAttribute on the changed property lists, recursively. Both entry points lead
 * into RaiseWithDependentProperties. It passes one list of already-raised names through the
 * recursion, so each name is raised once per top-level call and cycles end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ValmeTec.ViewModel
{
    using System.ComponentModel;

    /// <summary>
    /// Represents the base of any ViewModel, implements <see cref="INotifyPropertyChanged"/>.
    /// MVVM Light's base supplies Set and MessengerInstance; every change it raises is passed on
    /// to the properties that depend on the changed one.
    /// </summary>
    public abstract class ViewModelBase : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// Because this overrides the virtual base method, calls made through a base-typed
        /// reference also raise the dependent properties.
        /// </summary>
        public override void RaisePropertyChanged(string propertyName = null)
        {
            RaiseWithDependentProperties(propertyName, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            // A null array, such as an explicit (string[])null argument, raises nothing.
            if (propertyNames == null)
            {
                return;
            }

            foreach (string propertyName in propertyNames)
            {
                RaiseWithDependentProperties(propertyName, null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseWithDependentProperties(string propertyName, List<string> calledProperties = null)
        {
            // The property itself is raised before its dependents, so the order is depth first,
            // following the attribute lists.
            base.RaisePropertyChanged(propertyName);
            if (calledProperties == null)
            {
                calledProperties = new List<string>();
            }

            calledProperties.Add(propertyName);
            // A name with no matching public property is still raised, but nothing further is
            // raised from it.
            PropertyInfo prop = this.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                foreach (DependentPropertiesAttribute dependentPropertyAttribute in prop.GetCustomAttributes(false).OfType<DependentPropertiesAttribute>())
                {
                    if (dependentPropertyAttribute.Properties != null)
                    {
                        foreach (string dependentProperty in dependentPropertyAttribute.Properties)
                        {
                            // If A lists B and B lists A, raising A records A and raises B, and
                            // B's loop then skips A.
                            if (dependentProperty != propertyName && !calledProperties.Contains(dependentProperty))
                            {
                                this.RaiseWithDependentProperties(dependentProperty, calledProperties);
                            }
                        }
                    }
                }
            }
        }
    }
}
