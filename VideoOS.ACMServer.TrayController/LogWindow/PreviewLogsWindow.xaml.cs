/*
 * Hosts the log preview. The constructor builds a view model for the given path and starts its
 * fetching before binding it as DataContext, and closing the window disposes it once.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VideoOS.ACMServer.TrayController.LogWindow
{
    /// <summary>
    /// Interaction logic for PreviewLogsWindow.xaml
    /// </summary>
    public partial class PreviewLogsWindow : Window
    {
        private PreviewLogsViewModel ViewModel;

        //for unit test
        public PreviewLogsWindow()
            : this(new DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\VideoOS\ServiceHost\Services\VideoOSACMServerService\logs").EnumerateFiles().Select(f => f.FullName).FirstOrDefault())
        {
        }
      
        public PreviewLogsWindow(string filePath)
        {
            InitializeComponent();
            // The binding reads Logs and the title when DataContext is set below, so the first
            // read done here is shown.
            LogDirectory directory = new LogDirectory(new DirectoryInfo(filePath));            
            ViewModel = new PreviewLogsViewModel(directory, this);
            ViewModel.StartLogFetching(filePath);       
            DataContext = ViewModel;
        }

        /// <summary>
        /// Starts the view at the newest lines once the scroll viewer has loaded.
        /// </summary>
        private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            scrollViewer.ScrollToBottom();
        }

        /// <summary>
        /// Clearing the field makes a repeated close skip Dispose; the view model's own Close also
        /// arrives here.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if(ViewModel!=null)
            {
                ViewModel.Dispose();
                ViewModel = null;
            }
            base.OnClosing(e);
        }
    }
}
