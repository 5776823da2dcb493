/*
 * Hosts the console screen. It wraps the shared main-screen view model in a ConsoleVM and binds
 * the window to that wrapper. Through IScreenDefinition it reports itself as the Console screen
 * type. The user cannot close it, because every close request is cancelled.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using Galvitia.Service.Interface;
using Galvitia.State.Enum;
using GalbeLix.ViewModel;

namespace GalbeLix._V4.Windows
{
    /// <summary>
    ///  Interaction logic for ConsoleMainWindow.xaml.
    /// </summary>
    public partial class ConsoleMainWindow : IScreenDefinition
    {
        #region Fields

        /// <summary>
        /// Created once in the constructor and used as the DataContext. It is public so other code
        /// can reach the same console view model the bindings use.
        /// </summary>
        public readonly ConsoleVM ConsoleDataContext;

        #endregion

        #region Properties

        ScreenDefinitionType IScreenDefinition.ScreenType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ScreenDefinitionType.Console; }
        }

        #endregion

        #region Constructors

        /// <summary>
        ///  Initializes a new instance of the <see cref="ConsoleMainWindow" /> class.
        /// </summary>
        /// <param name="content">
        ///  The content.
        /// </param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConsoleMainWindow(MainScreenVM content)
        {
            InitializeComponent();
            Title = "SMART TeamWorks";
            ConsoleDataContext = new ConsoleVM(content);
            DataContext = ConsoleDataContext;

            // Cancelling every Closing request means Close() or the title-bar button leaves the
            // window open, so it can only be hidden.
            Closing += (s, e) => e.Cancel = true;
        }

        #endregion
    }
}
