using System.Windows;

namespace SilverlightApplication24
{
    // The application that the Silverlight plug-in creates; it shows MainPage
    public partial class App : Application
    {
        // Creates the application
        public App()
        {
            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            RootVisual = new MainPage();
        }
    }
}
