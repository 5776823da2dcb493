using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CoreLibraries.MVVM
{
    /// <summary>
    /// Basic class for properties binding
    /// </summary>
    public abstract class BindableObject : INotifyPropertyChanged
    {

        #region Constructors

        protected BindableObject()
        {

        }

        #endregion

        #region Attribute
        /// <summary>
        /// Binding flags for search all proprties
        /// </summary>

        protected BindingFlags SearchBindingFlags = BindingFlags.Default | BindingFlags.IgnoreCase | BindingFlags.Instance
                                                                            | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion


        #region Functions

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }



        /// <summary>
        /// Returns false and raises nothing when the new value equals the current one under
        /// EqualityComparer&lt;T&gt;.Default.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T field, T value, Action<T> beforeChange = null, [CallerMemberName] string propertyName = null)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
                return false;

            // beforeChange receives the old value, before the field is overwritten, so it can
            // detach from it.
            beforeChange?.Invoke(field);
            field = value;
            // propertyName is filled by the compiler with the calling member's name when omitted.
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

    }

    #region Attributes

    /// <summary>
    /// Declares that a property (typically read-only) has an impact on the state of another.
    /// Allows commands (<see cref="RelayCommand"/>) to raise their <see cref="RelayCommand.CanExecute(object)"/>
    /// when a property changes for example.
    /// </summary>
    /// <seealso cref="DependsOnPropertyAttribute" />
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public class CanExecuteDependsOnPropertyAttribute : DependsOnAttribute
    {
        public CanExecuteDependsOnPropertyAttribute(string propertyName) : base(propertyName)
        {
        }
    }

    /// <summary>
    /// Base for attributes naming the property another member depends on; names are matched
    /// case-insensitively by ObservableObject.
    /// </summary>
    public abstract class DependsOnAttribute : Attribute
    {
        public string DependsOn { get; }
        /// <summary>
        /// Gets or sets the order the dependent properties are going to be updated.
        /// </summary>
        public int Order { get; set; }

        public DependsOnAttribute(string propertyName)
        {
            DependsOn = propertyName;
        }
    }


    /// <summary>
    /// Declares that a method depends on the given property and should be executed every time that property changes.
    /// Useful for computed properties that cannot be declared as properties and must be
    /// computed inside a method because they are too complex.
    /// For example:
    /// <code>
    /// int _number1;
    ///
    /// [DependsOnEvent(nameof(Number1))]
    /// public void ComputeNumber2()
    /// {
    ///     Number2 = Number1 + 1;
    /// }
    /// </code>
    /// </summary>
    /// <inheritdoc />
    /// <seealso cref="DependsOnPropertyAttribute" />
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public class DependsOnEventAttribute : DependsOnAttribute
    {
        public DependsOnEventAttribute(string propertyName) : base(propertyName)
        {
        }
    }


    /// <summary>
    /// Decorate properties that must be registered on object creation. Groups are identified by GroupId property on <see cref="ObservableObject"/> object.
    /// 
    /// Sample: <code>[SharedProperty(sharedMode: SharedMode.Read)]</code>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
    public class SharedPropertyAttribute : Attribute
    {
        /// <summary>
        /// Sets the shared key name.
        /// </summary>
        public string? Key { get; set; }

        /// <summary>
        /// Sets the shared mode.
        /// </summary>
        public SharedMode Mode { get; set; } = SharedMode.Read | SharedMode.Write;

        public SharedPropertyAttribute(string sharedKey)
        {
            Key = sharedKey;
        }

        public SharedPropertyAttribute()
        {
        }
    }

    #endregion
}
