/*
 * Window-level attached properties. One gives each Window a Guid that is created on first read and
 * kept on the window afterwards. The other, when set true, creates a WindowCommandHelper for the
 * window and calls ActiveCommands on it.
 */
namespace CoreLibraries.Controls
{
    #region Using Directives
    using System;
    using System.Windows;
    using CoreLibraries.Common;
    #endregion Using Directives

    public class WindowUtils
    {
        #region DependencyProperties

        public static readonly DependencyProperty UniqueIDProperty =
            DependencyProperty.RegisterAttached("UniqueID", typeof(Guid), typeof(WindowUtils), new PropertyMetadata(Guid.Empty));

        /// <summary>
        /// The default Guid.Empty counts as unset through Converter.IsNullOrEmptyOrDefault. The
        /// first read stores a new Guid, so later reads on the same window return the same value.
        /// </summary>
        public static Guid GetUniqueID(Window element)
        {
            var randomID = element.GetValue(UniqueIDProperty);
            if (Converter.IsNullOrEmptyOrDefault(randomID))
            {
                randomID = Guid.NewGuid();
                SetUniqueID(element, (Guid)randomID);
            }

            return (Guid)randomID;
        }

        public static void SetUniqueID(Window obj, Guid value)
        {
            obj.SetValue(UniqueIDProperty, value);
        }

        public static readonly DependencyProperty IsBindingToSystemCommandsProperty =
           DependencyProperty.RegisterAttached("IsBindingToSystemCommands", typeof(bool), typeof(WindowUtils),
                    new PropertyMetadata(false, OnIsBindingToSystemCommandsChanged));

        public static bool GetIsBindingToSystemCommands(Window obj)
        {
            return (bool)obj.GetValue(IsBindingToSystemCommandsProperty);
        }

        public static void SetIsBindingToSystemCommands(Window obj, bool value)
        {
            obj.SetValue(IsBindingToSystemCommandsProperty, value);
        }

        private static void OnIsBindingToSystemCommandsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Only a change to true does anything. Setting false leaves any earlier helper in
            // place, and a later change back to true creates another helper.
            var isBindingToSystemCommands = (bool)args.NewValue;

            if (obj is Window window && isBindingToSystemCommands)
            {
                var helper = new WindowCommandHelper(window);
                helper.ActiveCommands();
            }
        }
        #endregion DependencyProperties
    }
}
