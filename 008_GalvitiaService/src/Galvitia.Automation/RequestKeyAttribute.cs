using System;

namespace Galvitia.Automation
{
    /// <summary>
    /// Marks a private method of an <see cref="AutomationServiceBase"/> subclass as the handler of the
    /// pipe requests whose RequestKey is <see cref="Key"/>.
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
