/*
 * Hosts the extended screen. It binds the shared main-screen view model directly as DataContext,
 * reports the Extended screen type through IScreenDefinition, and refuses every close request.
 */
using System.Runtime.CompilerServices;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using GalbeLix.ViewModel;

namespace GalbeLix._V4.Windows
{
    /// <summary>
    ///  Interaction logic for ExtendedWindow.xaml.
    /// </summary>
    public partial class ExtendedWindow : IScreenDefinition
    {
        #region Properties

        ScreenDefinitionType IScreenDefinition.ScreenType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ScreenDefinitionType.Extended; }
        }

        #endregion

        #region Constructors

        /// <summary>
        ///  Initializes a new instance of the <see cref="ExtendedWindow" / > class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtendedWindow(MainScreenVM content)
        {
            InitializeComponent();
            Title = "SMART TeamWorks";

            // Unlike the console window, there is no wrapper view model here: bindings see the
            // MainScreenVM itself.
            DataContext = content;

            Closing += (s, e) => e.Cancel = true;
        }
        #endregion
    }
}
