namespace ZENVIRO
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private App()
        {
            // The instance is not stored; it must wire itself up during construction.
            new Bootstapper();
        }
    }
}
