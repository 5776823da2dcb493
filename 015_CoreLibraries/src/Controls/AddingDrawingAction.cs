/*
 * A plain data holder that pairs a drawing action type with a list of stroke collections and has
 * no behaviour beyond its two settable properties.
 */
namespace CoreLibraries.Controls
{
    #region Using Directives
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Ink;
    using System.Windows.Controls;

    using CoreLibraries;
    using CoreLibraries.Controls;
    using CoreLibraries.Extensions;

    using CoreLibraries.Common;

    #endregion
    public class AddingDrawingAction
    {
        public DrawingActionType ActionType { get; set; }

        public List<SimpleStrokeCollection> Strokes { get; set; }
    }
}
