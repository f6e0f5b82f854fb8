/*
 * Code-behind for the about window; the constructor just loads the XAML-declared layout and adds
 * no behavior.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace _lorvaVia_Extended
{
    /// <summary>
    /// Логика взаимодействия для AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
