/*
 * Code-behind of the window: it binds the window to the view model, offers to save the current
 * selections as a settings file, and closes on request.
 */
using System;
using System.Windows;
using Intel.My.Bootstrapper.UX.ViewModel;

namespace Intel.My.Bootstrapper.UX.View
{
    /// <summary>
    /// The bootstrapper's window; closing it ends the dispatcher loop that Run waits in.
    /// </summary>
    public partial class MyBootstrapperView : Window
    {
        private MyBootstrapperViewModel _viewModel;

        public MyBootstrapperView(MyBootstrapperViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            // DataContext is set before InitializeComponent, so the XAML bindings find the view
            // model as they load.
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closing by any route, including OnClose, ends all dispatcher frames.
            System.Windows.Threading.Dispatcher.ExitAllFrames();
        }

        private void OnSaveSettings(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.FileName = "MyInstallerSettings.xml";
            dialog.Filter = "XML files (*.xml)|*.xml";
            // ShowDialog returns a nullable bool, and only true (the dialog was accepted) saves
            // the file.
            if (dialog.ShowDialog(this) == true)
            {
                _viewModel.SaveSettings(dialog.FileName);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
