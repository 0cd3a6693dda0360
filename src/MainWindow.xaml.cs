using System;
using System.Windows;

namespace GenericObnenexRestoreTool {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        // Declare Controller as a field
        private readonly Controller controller;

        /*=============================================================
        = ConstructorS                                               =
        =============================================================*/

        #region Constructor
        public MainWindow() {
            // This must run first, because the Controller constructor writes to named elements
            // such as MainWindowGrid and LogsBlock, which exist only afterwards.
            InitializeComponent();

            // Instantiate the Controller MVC object
            // And pass the MainWindow 'this'
            // Created after InitializeComponent because the Controller constructor immediately
            // reads and writes the named elements.
            controller = new Controller(this);
        }
        #endregion



        /*=============================================================
         = EventHandlerS                                              =
         =============================================================*/
        #region Control Event Handler
        /// <summary>
        /// Thin wrappers that keep all state and branching in Controller.
        /// </summary>
        private async void BtnInstall_Click(object sender, RoutedEventArgs e) {
            // async void is what the Click signature allows. An exception escaping the Controller
            // is rethrown on the dispatcher.
            await controller.BtnInstall_Click(sender, e);
        }


        private async void BtnReboot_Click(object sender, RoutedEventArgs e) {
            await controller.BtnReboot_Click(sender, e);
        }
        #endregion

    }
}
