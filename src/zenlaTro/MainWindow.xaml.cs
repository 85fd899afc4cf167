/*
 * Main WPF window; its constructor only loads the layout defined in its XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text.pdf;
using Application = System.Windows.Application;
using Ionic.Zip;
using System.Runtime.ExceptionServices;

namespace zenlaTro
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
