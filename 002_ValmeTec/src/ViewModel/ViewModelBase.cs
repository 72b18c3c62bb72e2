/*
 * Raises PropertyChanged for each given name, then uses reflection on the runtime type to raise it
 * again for every property listed in a DependentPropertiesAttribute on the changed one. It then
 * follows those lists onward through each dependent's own attribute. Derived classes reach this
 * only through the params overload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;

using System.Windows;


namespace ValmeTec.ViewModel
{
    public abstract class ViewModelBase : DependencyObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                RaisePropertyChanged(propertyName);
            }
        }
        
        protected ViewModelBase()
        {
        }
        
        private void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the event is skipped, but dependents are still walked.
            if (PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        
            QueuePropertyChanged(propertyName);
        }

        private void QueuePropertyChanged(string propertyName, List<string> calledProperties = null)
        {
            var type = GetType();
            // The name must match a public property of the runtime type.
            var property = type.GetProperty(propertyName);
            var dependentProperties = (DependentPropertiesAttribute) Attribute.GetCustomAttribute(property, typeof(DependentPropertiesAttribute));
            if (dependentProperties != null)
            {
                foreach (var dp in dependentProperties.Properties)
                {
                    if (calledProperties == null)
                        calledProperties = new List<string>();
                    // Within one attribute's list, a name given twice is notified once.
                    if(!calledProperties.Contains(dp))
                    {
                        // The visited names go on down the walk, so two properties that list
                        // each other are each notified once.
                        if (PropertyChanged != null)
                            PropertyChanged(this, new PropertyChangedEventArgs(dp));
                        calledProperties.Add(dp);
                        QueuePropertyChanged(dp, calledProperties);
                    }
                }
            }
        }
    }
}
