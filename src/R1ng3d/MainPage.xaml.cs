/*
 * Code-behind for the main page. It binds to the shared App.ViewModel, refreshes the stored-file
 * list when the page loads, and turns taps into view-model calls. The page only reads the tapped
 * item from the sender or its DataContext and passes the progLoading bar along. The view model
 * later clears that bar when its network work completes or throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using R1ng3d.ViewModel;
using System.IO.IsolatedStorage;

namespace R1ng3d
{
    public partial class MainPage : PhoneApplicationPage
    {
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            // Every binding on the page resolves against the single lazily created view model, the
            // same instance the handlers call.
            DataContext = App.ViewModel;
            Loaded += MainPage_Loaded;
        }

        public void SetProgressBar()
        {
            progLoading.IsIndeterminate = true;
        }

        public void UnSetProgressBar()
        {
            progLoading.IsIndeterminate = false;
        }

        private void MainListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, which also raises this event;
            // returning here keeps a null item from reaching BeginDownload.
            if (MainListBox.SelectedIndex == -1)
                return;
            RingtoneItem item = (sender as ListBox).SelectedItem as RingtoneItem;
            SetProgressBar();
            App.ViewModel.BeginDownload(item, progLoading);
            
        }

        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            App.ViewModel.UpdateIsoStore();
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            App.ViewModel.SearchRingTone(txtSearch.Text, progLoading);
            // SearchRingTone swaps in a new, empty Items collection before it returns, so the list
            // must be pointed at it again; results are added into it later on the UI dispatcher.
            MainListBox.ItemsSource = App.ViewModel.Items;
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;

            StackPanel panel = button.Parent as StackPanel;

            // The button sits in a StackPanel whose DataContext is the row's RingtoneItem.
            RingtoneItem item = (RingtoneItem)panel.DataContext;

            App.ViewModel.GetSongURI(item.ToneID, sender);
        }

        private void lstisostore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selitem = (sender as ListBox).SelectedItem as string;

            App.ViewModel.SaveRingTone(selitem);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem myListBoxItem = this.lstisostore.ItemContainerGenerator.ContainerFromItem((sender as Microsoft.Phone.Controls.MenuItem).DataContext) as ListBoxItem;
            if (MessageBox.Show("Do you wish to delete " + myListBoxItem.Content.ToString() + "?", "Delete",MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                App.ViewModel.DeleteFileFromIsoStore(myListBoxItem.Content.ToString());
            }
        }
    }
}
