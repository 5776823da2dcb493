using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Sets up a ViewModel with Validation. This class will automatically validate properties when the properties are set (only works with full properties).
    /// Note: Automatic validation is not supported for auto-implemented properties!
    /// </summary>
    public abstract class ValidationViewModelBase : ViewModelBase, INotifyDataErrorInfo
    {
        /// <summary>
        /// Contains all validation errors in a dictionary.
        /// Key = property name, Value = collection of errors
        /// This is a protected field and can directly be changed by inheriting classes.
        /// You, however, need to raise the OnErrorChanged event of this class for a given property to update binding targets!
        /// </summary>
        protected readonly Dictionary<string, ICollection<string>> _ValidationErrors = new Dictionary<string, ICollection<string>>();

        public ValidationViewModelBase() : base() { }

        #region Overrides
        /// <summary>
        /// Validates the changed property value if possible and raises the OnPropertyChanged event.
        /// Note: Validation only works with full properties with getters and setters.
        /// </summary>
        /// <param name="propertyName">Name of the changed property. Uses the CallerMemberName attribute if not changed</param>
        public override void OnPropertyChanged(string propertyName)
        {
            // The base call runs before validation, so listeners and dependent methods see the new
            // value before its errors are updated.
            base.OnPropertyChanged(propertyName);

            // This also runs for HasErrors itself; that property is read-only, so it is skipped
            // without raising anything and the recursion stops here.
            ValidateProperty(propertyName);
        }
        #endregion

        #region INotifyDataErrorInfo implementation
        /// <summary>
        /// Occurs when validation errors have changed for a property or for the entire entity
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// Gets the validation errors for a specified property or for the entire entity.
        /// </summary>
        /// <param name="propertyName">The name of the property to retrieve validation. Use null or String.Empty to retrieve entity-level errors</param>
        /// <returns>Errors of the property or null if no errors are there</returns>
        public System.Collections.IEnumerable GetErrors(string propertyName)
        {
            // Entity-level errors are never stored, so null or empty always yields null, as does a
            // property with no entry.
            return string.IsNullOrEmpty(propertyName) || !_ValidationErrors.ContainsKey(propertyName) ? null : _ValidationErrors[propertyName];
        }

        /// <summary>
        /// Gets a value that indicates whether the entity has validation errors.
        /// </summary>
        public bool HasErrors { get { return _ValidationErrors.Count > 0; } }
        #endregion

        #region Error and validation handling
        /// <summary>
        /// Clears all validation errors for all properties (sets them to valid)
        /// Triggers ErrorsChanged event and change notification for HasErrors.
        /// </summary>
        /// <returns>True if there was at least one error, otherwise false</returns>
        public virtual bool ClearAllValidationErrors()
        {
            if (_ValidationErrors.Count > 0)
            {
                // The keys are copied first, because the dictionary is emptied before the
                // per-property events are raised.
                var keys = _ValidationErrors.Keys.ToList();
                _ValidationErrors?.Clear();
                foreach (var k in keys)
                {
                    // Each cleared property gets its own event so every bound control drops its
                    // error display.
                    ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(k));
                }
                OnPropertyChanged(nameof(HasErrors));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears the validation errors for one or more properties (sets them to valid)
        /// Triggers ErrorsChanged event for each changed property, change notification for HasErrors.
        /// </summary>
        /// <param name="propertyNames">All target properties that should be invalidated</param>
        /// <returns>True if there was at least one error in one of the properties, otherwise false</returns>
        public virtual bool ClearValidationError(params string[] propertyNames)
        {
            var changed = false;
            // A null or unknown name is passed to ContainsKey; an unknown one is skipped, while
            // null makes ContainsKey throw.
            foreach (var p in propertyNames)
            {
                if (_ValidationErrors.ContainsKey(p))
                {
                    _ValidationErrors.Remove(p);
                    ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(p));
                    changed = true;
                }
            }
            if (changed)
            {
                // HasErrors is raised once after the loop, not once per property.
                OnPropertyChanged(nameof(HasErrors));
            }
            return changed;
        }

        /// <summary>
        /// Checks all properties for errors.
        /// </summary>
        public virtual void ValidateAllProperties()
        {
            // Properties without both a getter and a setter are left alone by ValidateProperty.
            var properties = GetType().GetProperties(SearchBindingFlags);
            foreach (var p in properties)
            {
                ValidateProperty(p.Name);
            }
        }

        /// <summary>
        /// Validates a single property using it's full implementation with setter and getter.
        /// Will only invoke when the validation state changes (for example, if a property has valid->invalid->valid changes).
        /// Triggers ErrorsChanged and property change notification for HasErrors if there were any changes.
        /// </summary>
        /// <param name="propertyName">Name of the target property</param>
        /// <returns>True if the property is now valid, otherwise false</returns>
        protected bool ValidateProperty(string propertyName)
        {
            var changed = false;
            // The old entry is always removed first so a fresh result replaces it; removing it
            // counts as a change even if the property fails again.
            if (_ValidationErrors.ContainsKey(propertyName))
            {
                _ValidationErrors.Remove(propertyName);
                changed = true;
            }
            var valid = true;
            var pi = GetType().GetProperty(propertyName, SearchBindingFlags);
            // Only read/write properties are checked, so auto properties validate here too, but
            // only the setter path through OnPropertyChanged triggers it.
            if (pi?.CanWrite == true && pi?.CanRead == true)
            {
                var value = pi.GetValue(this);
                ICollection<ValidationResult> validationResults = new List<ValidationResult>();
                // MemberName limits the DataAnnotations check to the attributes on this one
                // property.
                var context = new ValidationContext(this, null, null) { MemberName = propertyName };
                if (!Validator.TryValidateProperty(value, context, validationResults))
                {
                    // The entry is added only on failure, which keeps HasErrors equal to "any
                    // entry exists".
                    _ValidationErrors.Add(propertyName, new List<string>());
                    foreach (var v in validationResults)
                    {
                        _ValidationErrors[propertyName].Add(v.ErrorMessage);
                    }
                    valid = false;
                    changed = true;
                }
            }
            if (changed)
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
                OnPropertyChanged(nameof(HasErrors));
            }
            return valid;
        }
        #endregion
    }
}
