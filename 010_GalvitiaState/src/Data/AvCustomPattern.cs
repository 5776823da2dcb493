namespace Galvitia.State.Data
{
    /// <summary>
    /// Pattern entry made of a type, a value and a mode, all as strings.
    /// </summary>
    public class AvCustomPattern
    {
        public string Type { get; set; }
        public string Value { get; set; }
        public string Mode { get; set; }
    }
}
