/*
 * Describes one application entry by id, list order, name, path, parameter, icon and AppType, as a
 * record that With copies.
 */
using System;
using Galvitia.State.Enum;

namespace GalbeLix.State.SubState
{
    public class ApplicationState
    {
        public Guid Id { get; }

        public int OrderInList { get; }

        /// <summary>
        /// Unlike the other properties, Name can also be reassigned by a derived class after
        /// construction.
        /// </summary>
        public string Name { get; protected set; }

        public string Path { get; }

        public string IconValue { get; }

        public string Parameter { get; }

        public AppType Type { get; }

        /// <summary>
        /// parameter precedes iconValue here; appType may be left out and then takes
        /// default(AppType).
        /// </summary>
        public ApplicationState(Guid id, int orderInList, string name, string path, string parameter, string iconValue, AppType appType = default(AppType))
        {
            Id = id;
            OrderInList = orderInList;
            Name = name;
            Path = path;
            Parameter = parameter;
            IconValue = iconValue;
            Type = appType;
        }

        /// <summary>
        /// Null keeps each value, so Path, Parameter and IconValue cannot be cleared to null
        /// through With.
        /// </summary>
        public ApplicationState With(Guid? id = null, int? orderInList = null, string name = null, string path = null, string parameter = null, string iconValue = null, AppType? type = null)
        {
            return new ApplicationState(
                id ?? Id,
                orderInList ?? OrderInList,
                name ?? Name,
                path ?? Path,
                parameter ?? Parameter,
                iconValue ?? IconValue,
                type ?? Type);
        }
    }
}
