using System;

namespace Galvitia.Automation
{
    /// <summary>
    /// Marks the method of an <see cref="AutomationServiceBase"/> that handles the requests with this key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RequestKeyAttribute : Attribute
    {
        public RequestKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
