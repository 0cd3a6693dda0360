using System;
using System.Configuration.Install;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GenericObnenexRestoreTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Controller controller;

        public MainWindow()
        {
            InitializeComponent();
            // Created after InitializeComponent because the Controller constructor immediately
            // reads and writes the named elements.
            controller = new Controller(this);
        }

        /// <summary>
        /// Thin wrappers that keep all state and branching in Controller.
        /// </summary>
        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            await controller.BtnInstall_Click(sender, e);
        }

        private async void BtnReboot_Click(object sender, RoutedEventArgs e)
        {
            await controller.BtnReboot_Click(sender, e);
        }
    }
}
