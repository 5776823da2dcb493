/*
 * Holds a user found by search: display name, email and derived initials. Id, Initials, the remove
 * command and CanRemove are left out of JSON.
 */
using System;
using Reactive.Bindings;

namespace Galvitia.Service.Data
{
    public class SearchUserData
    {
        public string DisplayName { get; set; }

        public string Email { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string Initials
        {
            // Takes the first letter of each word split on commas and spaces, so "Doe, Jane" gives
            // "DJ". With no DisplayName it falls back to Email and also copies Email into
            // DisplayName, so reading this property changes the object. With neither set, it
            // returns an empty string.
            get
            {
                var result = "";

                if (!string.IsNullOrEmpty(DisplayName))
                {
                    foreach (var word in DisplayName.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        result += word.Substring(0, 1).ToUpper();
                    }
                }
                else if (!string.IsNullOrEmpty(Email))
                {
                    DisplayName = Email;

                    foreach (var word in Email.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        result += word.Substring(0, 1).ToUpper();
                    }
                }

                return result;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public ReactiveCommand<SearchUserData> RemoveItem { get; } = new ReactiveCommand<SearchUserData>();

        [Newtonsoft.Json.JsonIgnore]
        public bool CanRemove { get; set; } = false;

        public override string ToString()
        {
            // Initials is read first, so DisplayName may already be filled from Email by the time
            // it is printed.
            return $"({Initials}) {DisplayName} <{Email}>";
        }
    }
}
