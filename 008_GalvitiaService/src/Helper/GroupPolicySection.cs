namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Ref: https://docs.microsoft.com/en-us/troubleshoot/windows/win32/group-policy-folders-classes
    /// </summary>
    public enum GroupPolicySection
    {
        /// <summary>
        /// HKEY_CLASSES_ROOT\Folder\Policies
        /// </summary>
        Root,
        /// <summary>
        /// HKEY_CURRENT_USER\Software\Policies
        /// </summary>
        User,
        /// <summary>
        /// HKEY_LOCAL_MACHINE\Software\Policies
        /// </summary>
        Machine
    }
}
