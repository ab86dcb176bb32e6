/*
 * WPF window that builds its XAML layout in the constructor and declares handlers for a table's
 * selection change, left mouse press and double click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using sqCore;
namespace SqlAServer
{
    public partial class TableDialog : Window
    {
        public TableDialog()
        {
            // Must run first so the XAML-named controls exist before any event handler touches
            // them.
            InitializeComponent();
        }

        private void Table_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void Table_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }


        private void Table_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
