/*
 * Holds audio, camera and connection checks as read-only flags, each tagged with a
 * HealthCheckAttribute giving a group title, a message and the value that counts as healthy.
 * Reflection ties them together: GetPropertiesInfo finds each public property carrying the
 * attribute, HasFailure compares each value with its AssertValue, and GetFailureSummary returns
 * each attribute with HasError filled in. A new check needs a property with the attribute, and it
 * must be bool since its value is cast to bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GalbeLix.State.SubState
{
    public class HealthCheckState
    {
        /// <summary>
        /// AssertValue is the healthy value: the mute and low-level flags pass when false, and
        /// HasCamera and the two connection flags pass when true.
        /// </summary>
        [HealthCheck("Speaker", "The speaker is muted", false)]
        public bool SpeakerMute { get; }

        [HealthCheck("Speaker", "The speaker level is too low", false)]
        public bool SpeakerLowLevel { get; }

        [HealthCheck("Microphone", "The microphone is muted", false)]
        public bool MicrophoneMute { get; }

        [HealthCheck("Microphone", "The microphone level is too low", false)]
        public bool MicrophoneLowLevel { get; }

        [HealthCheck("Camera", "The camera is not connected", true)]
        public bool HasCamera { get; }

        [HealthCheck("Connection", "The internet connection is unavailable", true)]
        public bool HasInternetConnection { get; }

        [HealthCheck("Connection", "Can't contact launcher servers", true)]
        public bool HasVelvevoConnection { get; }

        public HealthCheckState(bool speakerMute, bool speakerLowLevel, bool micMute, bool micLowLevel, bool hasCamera, bool hasInternet, bool hasVelvevo)
        {
            SpeakerMute = speakerMute;
            SpeakerLowLevel = speakerLowLevel;
            MicrophoneMute = micMute;
            MicrophoneLowLevel = micLowLevel;
            HasCamera = hasCamera;
            HasInternetConnection = hasInternet;
            HasVelvevoConnection = hasVelvevo;
        }

        /// <summary>
        /// Yields one attribute per checked property, passing ones included, with HasError true
        /// where the value differs from AssertValue; values are read only as the sequence is
        /// enumerated.
        /// </summary>
        public IEnumerable<HealthCheckAttribute> GetFailureSummary()
        {
            foreach (PropertyInfo propertyInfo in GetPropertiesInfo())
            {
                // Index 0 exists because GetPropertiesInfo keeps only properties that define the
                // attribute; GetCustomAttributes builds new attribute instances, so setting
                // HasError does not affect other calls' results.
                var attribute = (HealthCheckAttribute)propertyInfo.GetCustomAttributes(typeof(HealthCheckAttribute), false)[0];
                attribute.HasError = attribute.AssertValue != (bool)propertyInfo.GetValue(this);
                yield return attribute;
            }
        }

        /// <summary>
        /// Returns true at the first property whose value differs from its AssertValue, false when
        /// none does.
        /// </summary>
        public bool HasFailure()
        {
            foreach (PropertyInfo propertyInfo in GetPropertiesInfo())
            {
                var attribute = (HealthCheckAttribute)propertyInfo.GetCustomAttributes(typeof(HealthCheckAttribute), false)[0];
                if (attribute.AssertValue != (bool)propertyInfo.GetValue(this))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Uses the runtime type, so a subclass's attributed public properties are checked too;
        /// reflection does not promise any property order.
        /// </summary>
        private IEnumerable<PropertyInfo> GetPropertiesInfo()
        {
            IEnumerable<PropertyInfo> properties = GetType().GetProperties().Where(prop => prop.IsDefined(typeof(HealthCheckAttribute), false));
            foreach(PropertyInfo propertyInfo in properties)
            {
                yield return propertyInfo;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class HealthCheckAttribute : Attribute
    {
        public string PropertyName { get; }

        public string Title { get; }

        public string Description { get; }

        public bool AssertValue { get; }

        public bool HasError { get; set; }

        /// <summary>
        /// CallerMemberName fills propertyName with the name of the property the attribute is
        /// placed on when the argument is left out.
        /// </summary>
        public HealthCheckAttribute(string title, string description, bool assertValue, [CallerMemberName] string propertyName = null)
        {
            PropertyName = propertyName;
            Title = title;
            Description = description;
            AssertValue = assertValue;
        }
    }
}
