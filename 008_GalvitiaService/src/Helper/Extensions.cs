/*
 * Extension helpers for a WPF app, grouped around tasks, freezables, sizes, dictionaries,
 * cancellation sources, input devices, element trees, a scale animation, reader/writer locks, enum
 * descriptions and DPI. Most of them return a neutral value (null, default, false) on null or
 * failing input rather than throwing. The tree helpers work together: ScrollToTop searches with
 * FindRecursiveChild, and FindRecursiveParent climbs with TryGetVisualParent and falls back to
 * TryGetLogicalParent. TryCancel relies on IsDisposed so it never cancels a disposed source.
 */
using Artefact.Animation;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Galvitia.Service.Helper
{
    public static class Extensions
    {
        #region Methods

        /// <summary>
        /// Awaits the task without returning to the captured context; with throwExeption false
        /// every fault is swallowed, otherwise it is rethrown out of an async void method, where no
        /// caller can catch it.
        /// </summary>
        public static async void Forget(this Task task, bool throwExeption = true)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (throwExeption)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Null is ignored, only freezable objects are frozen, and any exception from Freeze is
        /// swallowed.
        /// </summary>
        public static void TryFreeze(this Freezable freezable)
        {
            if (freezable == null)
            {
                return;
            }
            try
            {
                if (freezable.CanFreeze)
                {
                    freezable.Freeze();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used on size object is null or empty
        /// </summary>
        public static bool IsNullOrEmpty(this Size size)
        {
            // True for Size.Empty, a zero or negative side, or NaN; for example (0, 10) gives true
            // and (10, 10) false, while an infinite side still gives false.
            if (size.IsEmpty || size.Width <= 0 || size.Height <= 0 || double.IsNaN(size.Width) || double.IsNaN(size.Height))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing key leaves the dictionary untouched and returns false with value set to
        /// default; otherwise the stored value is handed out before the entry is removed.
        /// </summary>
        public static bool TryRemove<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key, out TValue value)
        {
            if (!dict.ContainsKey(key))
            {
                value = default;
                return false;
            }

            value = dict[key];
            dict.Remove(key);
            return true;
        }

        /// <summary>
        /// An existing entry is replaced only when updateCondition is null or returns true for the
        /// stored value; a new key is added without consulting the condition, and an Add that
        /// throws reports false.
        /// </summary>
        public static bool AddOrUpdate<TKey, T>(this Dictionary<TKey, T> dic, TKey key, T value, Func<T, bool> updateCondition = null)
        {
            if (dic.TryGetValue(key, out T found))
            {
                if (updateCondition != null && !updateCondition(found))
                {
                    return false;
                }

                dic.Remove(key);
            }

            try
            {
                dic.Add(key, value);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the source was cancelled now, was already cancelled or is disposed;
        /// false only when an exception is raised, which includes a null source or a callback that
        /// throws during Cancel.
        /// </summary>
        public static bool TryCancel(this CancellationTokenSource cts)
        {
            try
            {
                if (!cts.IsCancellationRequested && !IsDisposed(cts))
                {
                    cts.Cancel();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null counts as disposed; otherwise the non-public IsDisposed property is read by
        /// reflection, and if the runtime has no such property the source is reported as not
        /// disposed.
        /// </summary>
        public static bool IsDisposed(this CancellationTokenSource cts)
        {
            if (cts == null)
            {
                return true;
            }

            var pi = cts.GetType().GetProperty("IsDisposed", BindingFlags.NonPublic | BindingFlags.Instance);
            return pi != null && (bool)pi.GetValue(cts);
        }

        /// <summary>
        /// The mouse always maps to "device0" and a touch device to "device" plus its Id, so touch
        /// Id 3 gives "device3"; any other device kind gives null.
        /// </summary>
        public static string GetDeviceId(this InputDevice input)
        {
            if (input == null)
            {
                return null;
            }

            if (input is MouseDevice)
            {
                return "device0";
            }
            if (input is TouchDevice tDevice)
            {
                return $"device{tDevice.Id}";
            }
            return null;
        }

        /// <summary>
        /// Find the first recursive child by func
        /// </summary>
        public static T FindRecursiveChild<T>(this DependencyObject parent, Func<T, bool> func = null, int maxRecursion = 1000, bool includeSelf = false) where T : DependencyObject
        {
            // Depth-first, pre-order search: each child is tested before its own subtree, so a
            // deep match under child 0 wins over a direct match at child 1.
            if (parent == null)
            {
                return default;
            }

            // includeSelf applies only at the top level, because the recursive calls below leave
            // it at its default of false.
            if (includeSelf)
            {
                if (parent is T fe)
                {
                    if (func == null || func(fe))
                    {
                        return fe;
                    }
                }
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            if (childrenCount > 0)
            {
                for (int i = 0; i <= childrenCount - 1; i++)
                {
                    var obj = VisualTreeHelper.GetChild(parent, i);

                    if (obj is T fe)
                    {
                        if (func == null || func(fe))
                        {
                            return fe;
                        }
                    }

                    // Each level passes maxRecursion - 1; once it reaches 0 the current children
                    // are still tested but not descended into, so maxRecursion 0 checks direct
                    // children only.
                    if (maxRecursion >= 1)
                    {
                        var r = FindRecursiveChild(obj, func, maxRecursion - 1);
                        if (r != null)
                        {
                            return r;
                        }
                    }
                }
            }
            return default;
        }

        /// <summary>
        /// Makes a bouncy scale action on framework element.
        /// </summary>
        /// <param name="element"></param>
        /// <param name="factor"></param>
        /// <param name="lockNavigation">Locks navigation of window that is holding this element until animation is finished</param>
        /// <param name="onComplete"></param>
        public static void Bounce(this FrameworkElement element, double factor = 0.90, Action onComplete = null, bool lockNavigation = false)
        {
            // Without an element hosted in a window nothing animates and onComplete is never
            // called.
            if (element == null)
            {
                return;
            }

            var window = Window.GetWindow(element);
            if (window == null)
            {
                return;
            }
            // Blocks input on the whole window; both completion handlers below set
            // IsHitTestVisible back to true, whether or not it was locked here.
            if (lockNavigation)
            {
                window.IsHitTestVisible = false;
            }

            // Running eases on the element are stopped before the new scale is applied.
            ArtefactAnimator.StopEase(element);

            Action resetCache = null;
            // A temporary bitmap cache is added only when the element has none, and removed again
            // when the animation ends; an existing cache mode is left in place.
            if (element.CacheMode == null)
            {
                element.CacheMode = new BitmapCache { RenderAtScale = 1, EnableClearType = true };
                resetCache = () => element.CacheMode = null;
            }

            // A centered origin makes the shrink and regrow happen around the element's middle;
            // the element jumps to factor (0.90 by default) and then eases back to 1 over 0.3 with
            // a sine ease-out.
            element.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            element.NormalizeTransformGroup();
            element.ScaleTo(factor, factor);

            element.ScaleTo(1, 1, 0.3, AnimationTransitions.SineEaseOut, 0.0).OnComplete((ease, perc) =>
            {
                resetCache?.Invoke();
                onComplete?.Invoke();
                window.IsHitTestVisible = true;
            }).OnStopped((s, e) =>
            {
                resetCache?.Invoke();
                onComplete?.Invoke();
                element.ScaleTo(1, 1);
                window.IsHitTestVisible = true;
            });
            element.UpdateLayout();
        }

        /// <summary>
        /// Returns null instead of propagating an exception from LogicalTreeHelper, such as the one
        /// for a null child.
        /// </summary>
        public static DependencyObject TryGetLogicalParent(DependencyObject child)
        {
            try
            {
                return LogicalTreeHelper.GetParent(child);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of propagating an exception from VisualTreeHelper, which throws for
        /// objects that are not Visual or Visual3D.
        /// </summary>
        public static DependencyObject TryGetVisualParent(DependencyObject child)
        {
            try
            {
                return VisualTreeHelper.GetParent(child);
            }
            catch
            {
            }
            return null;
        }

        public static void ScrollToTop(this ListBox element)
        {
            if (element == null)
            {
                return;
            }
            // Scrolls the first ScrollViewer found in the list box's visual tree; a list box
            // without one is left as is.
            element.FindRecursiveChild<ScrollViewer>()?.ScrollToTop();
        }

        public static T FindRecursiveParent<T>(this DependencyObject child, Func<T, bool> func = null, int maxRecursion = 1000, bool includeSelf = false) where T : DependencyObject
        {
            if (child == null)
            {
                return default;
            }

            // Visual parent first, logical parent only when there is no visual one, which lets the
            // walk continue past elements that are outside the visual tree.
            DependencyObject parentObject = includeSelf ? child : TryGetVisualParent(child);

            if (parentObject == null)
            {
                parentObject = TryGetLogicalParent(child);
            }
            if (parentObject != null)
            {
                if (parentObject is T fe)
                {
                    if (func == null || func(fe))
                    {
                        return fe;
                    }
                }

                // Like FindRecursiveChild, each step spends one unit of maxRecursion, and the
                // recursion starts from the current ancestor with includeSelf back at false.
                if (maxRecursion >= 1)
                {
                    var r = FindRecursiveParent(parentObject, func, maxRecursion - 1);
                    if (r != null)
                    {
                        return r;
                    }
                }
            }
            return default;
        }


        /// <summary>
        /// Acquires the lock in its constructor and releases it in Dispose, so a using block holds
        /// the lock for its scope; ReaderWriterLockSlim requires the release to happen on the
        /// thread that acquired it.
        /// </summary>
        private class DisposableLockWrapper : IDisposable
        {
            #region Fields

            private readonly ReaderWriterLockSlim readerWriterLock;
            private readonly LockType lockType;
            private bool isDisposed;

            #endregion Fields

            #region Constructors

            public DisposableLockWrapper(ReaderWriterLockSlim readerWriterLock, LockType lockType)
            {
                this.readerWriterLock = readerWriterLock;
                this.lockType = lockType;

                switch (this.lockType)
                {
                    case LockType.Read:
                        this.readerWriterLock.EnterReadLock();
                        break;
                    case LockType.UpgradeableRead:
                        this.readerWriterLock.EnterUpgradeableReadLock();
                        break;
                    case LockType.Write:
                        this.readerWriterLock.EnterWriteLock();
                        break;
                    default:
                        break;
                }
            }

            #endregion Constructors

            #region Methods

            public void Dispose()
            {
                // The flag makes a second Dispose a no-op, so the lock is exited at most once.
                if (!isDisposed)
                {
                    isDisposed = true;

                    switch (lockType)
                    {
                        case LockType.Read:
                            readerWriterLock.ExitReadLock();
                            break;
                        case LockType.UpgradeableRead:
                            readerWriterLock.ExitUpgradeableReadLock();
                            break;
                        case LockType.Write:
                            readerWriterLock.ExitWriteLock();
                            break;
                        default:
                            break;
                    }
                }
            }

            #endregion Methods
        }

        private enum LockType
        {
            Read,
            UpgradeableRead,
            Write,
        }

        /// <summary>
        /// Looks up the enum field named by ToString and returns its DescriptionAttribute text, or
        /// an empty string when there is none; a value whose name is not a single declared field,
        /// such as a combined flags value, gets no field back and makes the call throw.
        /// </summary>
        public static string GetEnumDescription(this Enum obj)
        {
            object[] descriptions = obj.GetType().GetField(obj.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);
            return descriptions.Length == 0 ? string.Empty : ((DescriptionAttribute)descriptions[0]).Description;
        }

        /// <summary>
        /// With a presentation source this is the inverse of the device scale, so 150% scaling (M11
        /// = 1.5) gives about 0.667; before the window has one, it divides the primary screen
        /// height in device-independent units by its pixel height, for example 720 / 1080.
        /// </summary>
        public static double GetDpiFactor(this Window window)
        {
            var source = PresentationSource.FromVisual(window);
            return source != null ? 1.0 / source.CompositionTarget.TransformToDevice.M11 : (SystemParameters.PrimaryScreenHeight / System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);
        }
        #endregion
    }
}
