using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Galvitia.Service.Helper.Serialization
{
    /// <summary>
    /// Reads and writes every property and field of a type, public or not, so that private setters and fields
    /// round-trip as well.
    /// </summary>
    public class AllFieldsContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var properties = type.GetProperties(flags).Where(p => p.GetIndexParameters().Length == 0)
                .Select(p =>
                {
                    var property = CreateProperty(p, memberSerialization);
                    property.Readable = p.GetMethod != null;
                    property.Writable = p.SetMethod != null;
                    return property;
                })
                .Concat(type.GetFields(flags).Where(f => !f.IsDefined(typeof(CompilerGeneratedAttribute), false))
                .Select(f =>
                {
                    var property = CreateProperty(f, memberSerialization);
                    property.Readable = true;
                    property.Writable = true;
                    return property;
                }));
            return properties.GroupBy(p => p.PropertyName).Select(g => g.First()).ToList();
        }
    }
}
