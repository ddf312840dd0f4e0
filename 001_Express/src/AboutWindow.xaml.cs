using System.Reflection;
using System.Windows;

namespace Express
{
    /// <summary>
    /// The product's name and the version of this program.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            txbVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
