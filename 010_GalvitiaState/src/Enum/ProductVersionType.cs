/*
 * Product editions; each alias shares its preceding member's value, which makes Healthcare 2.
 */
namespace Galvitia.State.Enum
{
    public enum ProductVersionType
    {
        Enterprise,
        Galvitia = Enterprise,
        Education,
        Koperator = Education,
        Healthcare,
        Teamworks
    }
}
