namespace ZENVIRO
{
    /// <summary>
    /// Wires the main window, its presenter and the updater, then shows the window.
    /// </summary>
    class Bootstapper
    {
        public Bootstapper()
        {
            MainWindow View;
            MainWindowPresenter Presenter;
            Updater Update;

            View = new MainWindow();
            Presenter = new MainWindowPresenter(View);
            // The updater gets the presenter, so the presenter must exist first.
            Update = new Updater(Presenter);
            View.Show();
        }
    }
}
