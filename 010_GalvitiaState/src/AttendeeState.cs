/*
 * Immutable attendee record with Id, Name and Email; With builds a changed copy, and Equals and
 * GetHashCode both use all three fields, so equal values match in sets and dictionaries.
 */
namespace Galvitia.State
{
    public class AttendeeState
    {
        public string Id { get; }
        public string Name { get; }
        public string Email { get; }

        public AttendeeState(string id, string name, string email)
        {
            Id = id;
            Name = name;
            Email = email;
        }

        public AttendeeState()
        {
        }

        /// <summary>
        /// Null arguments keep the current value, so With cannot clear a field back to null.
        /// </summary>
        public AttendeeState With(string id = null, string name = null, string email = null)
        {
            return new AttendeeState(
                id ?? Id,
                name ?? Name,
                email ?? Email);
        }

        public override string ToString()
        {
            return Name + "(" + Email + ")";
        }

        public override bool Equals(object obj)
        {
            if (!(obj is AttendeeState))
            {
                return false;
            }

            // String == is an ordinal comparison; a null field matches only another null. An
            // instance of a derived class also passes the type check.
            return Id == ((AttendeeState)obj).Id && Name == ((AttendeeState)obj).Name && Email == ((AttendeeState)obj).Email;
        }

        public override int GetHashCode()
        {
            return (Id, Name, Email).GetHashCode();
        }
    }

}
