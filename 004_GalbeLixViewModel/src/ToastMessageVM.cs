/*
 * A plain snapshot of one toast message: the constructor copies each field of a ToastMessageState
 * once, and none changes afterwards, so an updated toast needs a new instance.
 */
using System.Reactive.Linq;
using Galvitia.Core;
using Reactive.Bindings;
using GalbeLix.State;
using GalbeLix.State.SubState;

namespace GalbeLix.ViewModel
{
    public class ToastMessageVM
    {

    public string Uid { get; }
    public string Title { get; }
    public string Text { get; }
    public bool CanRemove { get; }
    public double Delay { get; }
    public bool Visible { get; }

    public bool CanDismiss { get; }

    public ToastMessageVM(ToastMessageState state)
    {
      Uid       = state.Uid;
      Title     = state.Title;
      Text      = state.Text;
      CanRemove = state.CanRemove;
      Delay     = state.Delay;
      Visible   = state.Visible;
      CanDismiss = state.CanDismiss;
    }
  }
}
