/*
 * WPF window that builds its layout from XAML when constructed and offers callers a public text
 * field.
 */
using MongoDB.Driver;

using sqCore;

using System.Windows;
using System.Windows.Controls;
namespace SqlAServer
{
    /// <summary>
    /// Interaction logic for Dialog.xaml
    /// </summary>
    public partial class Dialog : Window
    {
        public string text;
        public Dialog()
        {
            InitializeComponent();
        }
    }
}
