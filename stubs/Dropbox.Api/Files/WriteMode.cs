// Stand-in for the Dropbox .NET SDK (Dropbox.Api, not served): what an upload does when the file exists.
namespace Dropbox.Api.Files
{
    /// <summary>
    /// What an upload does when a file already stands at the path.
    /// </summary>
    public abstract class WriteMode
    {
        internal abstract string Tag { get; }

        /// <summary>
        /// Replaces the existing file.
        /// </summary>
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();

            private Overwrite()
            {
            }

            internal override string Tag => "overwrite";
        }
    }
}
