/*
 * Main page of the app: each of its two buttons tells the page's NavigationService to go to a page
 * given by a relative XAML URI, Page_MLProcess.xaml or Page_MLReturnSign.xaml.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace zenlaTro
{
    public partial class Page_Principal : Page
    {
        public Page_Principal()
        {
            InitializeComponent();
        }

        private void buMLProcess_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Page_MLProcess.xaml", UriKind.Relative));
        }

        private void buMLReturnSign_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("Page_MLReturnSign.xaml", UriKind.Relative));
        }
    }
}
