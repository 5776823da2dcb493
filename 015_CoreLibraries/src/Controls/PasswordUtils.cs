/*
 * Exposes PasswordBox.Password, which cannot be bound directly, as an attached Password property
 * that binds two-way by default. Changes to the attached value are written into the box, and the
 * box's PasswordChanged event writes the text back. A private IsUpdating flag breaks the loop
 * between the two directions. Setting Attach hooks the box-to-property direction before any value
 * has been set.
 */
namespace CoreLibraries.Controls
{
    #region Using Directives
    using System.Windows;
    using System.Windows.Controls;
    #endregion Using Directives

    public class PasswordUtils
    {
        #region DependencyProperties

        /// <summary>
        /// Inherits lets the value flow down to child elements. Only PasswordBox instances react to
        /// it.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password",
            typeof(string), typeof(PasswordUtils),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnPasswordChanged)));

        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        private static void OnPasswordChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                // Unhooks the handler before writing and hooks it again afterwards. Setting
                // Password therefore does not trigger PasswordChanged to write back, and the box
                // ends with a single subscription even if Attach had already added one.
                passwordBox.PasswordChanged -= PasswordChanged;

                // When the change started in the box itself, the box already holds this text, so
                // writing it again is skipped.
                if (!GetIsUpdating(passwordBox))
                {
                    passwordBox.Password = (string)e.NewValue;
                }
                passwordBox.PasswordChanged += PasswordChanged;
            }
        }

        private static void PasswordChanged(object sender, System.EventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                // The flag marks the SetPassword below as coming from the box, so
                // OnPasswordChanged does not push the same value back into it.
                SetIsUpdating(passwordBox, true);
                SetPassword(passwordBox, passwordBox.Password);
                SetIsUpdating(passwordBox, false);
            }
        }

        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach", typeof(bool),
            typeof(PasswordUtils), new PropertyMetadata(false, new PropertyChangedCallback(OnAttachChanged)));

        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }

        private static void OnAttachChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                // Removing on the old true value and adding on the new one keeps at most one
                // subscription from Attach across repeated toggles.
                if ((bool)e.OldValue) passwordBox.PasswordChanged -= PasswordChanged;
                if ((bool)e.NewValue) passwordBox.PasswordChanged += PasswordChanged;
            }
        }

        private static readonly DependencyProperty IsUpdatingProperty = DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(PasswordUtils));

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }
        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }
        #endregion DependencyProperties
    }
}
