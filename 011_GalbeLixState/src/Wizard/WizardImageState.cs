/*
 * Records an image path with its logo-or-background type.
 */
namespace GalbeLix.State.Wizard
{
    public class WizardImageState
    {
        public enum FileTypeEnum { Logo, Background }

        public FileTypeEnum FileType { get; }

        public string FilePath { get; }

        public WizardImageState(string name, string filePath)
        {
            // Case-sensitive: only names containing Logo map to Logo, all others to Background; a
            // null name throws.
            FileType = name.Contains("Logo") ? FileTypeEnum.Logo : FileTypeEnum.Background;
            FilePath = filePath;
        }
    }
}
