/*
 * Extends BindableObject with two reflection-driven behaviours set up in the constructor: change
 * cascades declared with DependsOnPropertyAttribute, and SharedPropertyAttribute values kept in
 * step between instances through ViewModelMessenger.Default. Each change notification raises
 * PropertyChanged, recurses into the dependent names, then broadcasts the property if it is shared
 * for writing; receivers with read mode copy the value in. Instances implementing IGroupId ignore
 * messages from instances with a different GroupId, and a GroupId change rebroadcasts and
 * re-requests all shared values. StopNotifyPropertyChanged suppresses all of this until
 * StartNotifyPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CoreLibraries.Extensions;

namespace CoreLibraries.MVVM
{
    public abstract class ObservableObject : BindableObject
    {

        /// <summary>
        /// Maps a source property name to the names that get their own change notification after
        /// it; keys compare case-insensitively.
        /// </summary>
        readonly Dictionary<string, List<string>> dependentProperties = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared properties by name with their modes; the write handler removes and re-adds
        /// entries while it sets values, so WriteAllSharedProperties iterates a copy.
        /// </summary>
        readonly Dictionary<string, List<SharedPropertyInfo>> sharedProperties = new Dictionary<string, List<SharedPropertyInfo>>(StringComparer.OrdinalIgnoreCase);

        private const string ReadSharedPropertiesMessage = nameof(ObservableObject) + "." + nameof(ReadAllSharedProperties);

        private const string WriteSharedPropertyMessage = nameof(ObservableObject) + ".WriteSharedProperty";

        protected bool _StopPropertyChange = false;
        private class SharedPropertyInfo
        {
            public SharedMode SharedMode { get; set; }
            public PropertyInfo Property { get; set; }
        }

        #region Constructors
        /// <summary>
        /// Both registrations run from this base constructor, before any derived constructor body,
        /// so shared values are broadcast and received while the derived part is only
        /// field-initialized.
        /// </summary>
        public ObservableObject()
        {
            RegisterDependentProperties();
            RegisterSharedProperties();
        }
        #endregion



        #region Functions

        public override void OnPropertyChanged(string propertyName)
        {
            if (!_StopPropertyChange)
            {
                base.OnPropertyChanged(propertyName);

                //gets the dependent property
                if (dependentProperties.TryGetValue(propertyName, out List<string> dependentPropertyNames))
                {
                    foreach (var dependentProperty in dependentPropertyNames)
                    {
                        // Each dependent goes through this same override, so it cascades to its
                        // own dependents and is broadcast if shared.
                        OnPropertyChanged(dependentProperty);
                    }
                }

                WriteSharedProperties(new[] { propertyName });

                if (this is IGroupId)
                {
                    // After a group change, this instance's write-mode values go to the new group
                    // and a read request asks the group for its values.
                    if (propertyName == nameof(IGroupId.GroupId))
                    {
                        //if groupId have changed then reset all states
                        WriteAllSharedProperties();
                        ReadAllSharedProperties();
                    }
                }
            }
        }

        public void StopNotifyPropertyChanged()
        {
            _StopPropertyChange = true;
        }
        public void StartNotifyPropertyChanged()
        {
            _StopPropertyChange = false;
        }



        protected virtual void RegisterDependentProperties()
        {
            for (Type? type = GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo[] allProperties = type.GetProperties(SearchBindingFlags);

                foreach (PropertyInfo dependentProperty in allProperties)
                {
                    // Attributes with a positive Order are taken in ascending order and the rest
                    // after them, so Order 2, 0, 1 are processed as 1, 2, 0.
                    foreach (var dependsOnPropertyAttr in dependentProperty.GetCustomAttributes(typeof(DependsOnPropertyAttribute), false)
                        .OfType<DependsOnPropertyAttribute>().OrderBy(attr => attr.Order > 0 ? attr.Order : int.MaxValue))
                    {
                        var dependentPropertyNames = dependentProperties.GetOrAdd(dependsOnPropertyAttr.DependsOn, k => new List<string>());
                        // The Contains check keeps a name from being added twice, for example when
                        // the same property is seen again on a base type during the hierarchy
                        // walk.
                        if (!dependentPropertyNames.Contains(dependentProperty.Name, StringComparer.OrdinalIgnoreCase))
                            dependentPropertyNames.Add(dependentProperty.Name);
                    }
                }
            }
        }



        /// <summary>
        /// Registers information about shared property (Read / Write)
        /// </summary>
        protected virtual void RegisterSharedProperties()
        {
            for (Type? type = GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo[] allProperties = type.GetProperties(SearchBindingFlags);

                foreach (PropertyInfo sharedProperty in allProperties)
                {
                    foreach (var sharedPropertyAttr in sharedProperty.GetCustomAttributes(typeof(SharedPropertyAttribute), false)
                                                                     .OfType<SharedPropertyAttribute>())
                    {
                        sharedProperties.GetOrAdd(sharedProperty.Name, k => new List<SharedPropertyInfo>()).Add(
                            new SharedPropertyInfo() { Property = sharedProperty, SharedMode = sharedPropertyAttr.Mode }
                        );
                    }
                }
            }

            // An instance that publishes any write-mode value also answers read requests by
            // broadcasting the requested names it holds.
            if (WriteAllSharedProperties())
            {
                ViewModelMessenger.Default.RegisterAction(this, ReadSharedPropertiesMessage, 
                    (Action<IEnumerable<string>, object>)((propertiesNames, reference) =>
                {
                    // A message is skipped only when it comes from another instance, both sides
                    // implement IGroupId and their GroupId values differ; otherwise it is handled.
                    if ((reference != this) && (this is IGroupId groupId) &&
                        (reference is IGroupId referenceGroupId) && referenceGroupId.GroupId != groupId.GroupId)
                        return;

                    WriteSharedProperties(propertiesNames);
                }));
            }


            // An instance with read-mode properties sends a read request and then listens for
            // written values.
            if (ReadAllSharedProperties())
            {
                ViewModelMessenger.Default.RegisterAction(this, WriteSharedPropertyMessage,
                    (Action<string, object, object>)((name, value, reference) =>
                {
                    if ((reference != this) && (this is IGroupId groupId) &&
                        (reference is IGroupId referenceGroupId) && referenceGroupId.GroupId != groupId.GroupId)
                        return;

                    // The entry is taken out while values are set, so the resulting
                    // OnPropertyChanged finds no shared entry and does not broadcast the value
                    // back; it is re-added afterwards.
                    if (sharedProperties.TryRemove(name, out var sharedProperty))
                    {
                        if (sharedProperty != null)
                        {
                            // Only a property shared with Read mode takes the received value.
                            foreach (var sharedProp in sharedProperty.Where(p => p.SharedMode.HasFlag(SharedMode.Read)))
                            {
                                sharedProp.Property.SetValue(this, Common.Converter.ChangeType(value, sharedProp.Property.PropertyType));
                            }
                            sharedProperties.Add(name, sharedProperty);
                        }
                    }

                }));
            }
        }

        private bool ReadAllSharedProperties()
        {
            // Collects read-mode properties across all names; returns false and sends nothing when
            // there are none.
            var newShared = sharedProperties.Values.SelectMany(s => s.Where(p => p.SharedMode.HasFlag(SharedMode.Read))).ToList();
            if (newShared.Any())
            {
                ViewModelMessenger.Default.Notify(ReadSharedPropertiesMessage, newShared.Select(p=>p.Property.Name), this);
                return true;
            }
            return false;
        }

        private bool WriteSharedProperties(IEnumerable<string> propertiesNames)
        {
            bool write = false;
            foreach (var propertyName in propertiesNames)
            {
                if (sharedProperties.TryGetValue(propertyName, out var sharedProperty))
                {
                    if (sharedProperty != null)
                    {
                        foreach (var sharedProp in sharedProperty)
                        {
                            if ((sharedProp != null) && (sharedProp.SharedMode.HasFlag(SharedMode.Write)))
                            {
                                ViewModelMessenger.Default.Notify(WriteSharedPropertyMessage,
                                    sharedProp.Property.Name, sharedProp.Property.GetValue(this), this);
                                write = true;
                            }
                        }
                    }
                }
            }
            return write;
        }

        private bool WriteAllSharedProperties()
        {
            bool write = false;
            // ToList copies the entries because this instance's own write handler, reached through
            // Notify, may remove and re-add dictionary entries during the loop.
            foreach (var sharedPropertyKeys in sharedProperties.ToList())
            {
                if (sharedPropertyKeys.Value != null)
                {
                    foreach (var sharedProperty in sharedPropertyKeys.Value)
                    {
                        if (sharedProperty.SharedMode.HasFlag(SharedMode.Write))
                        {
                            ViewModelMessenger.Default.Notify(WriteSharedPropertyMessage,
                                sharedProperty.Property.Name, sharedProperty.Property.GetValue(this), this);
                            write = true;
                        }
                    }
                }
            }
            return write;
        }


        #endregion
    }
}
