/*
 * Holds one monitor choice for screen sharing: its index, its screenshot preview and the command
 * that starts sharing.
 */
namespace GalbeLix.ViewModel
{
    using Reactive.Bindings;

    using System.Windows.Media;

    public class ConsoleSharingVM
    {
        public int Index { get; set; }
        public ImageSource Screenshot { get; set; }
        public ReactiveCommand<int> ShareScreen { get; set; } = new ReactiveCommand<int>();
    }
}
