namespace ZENVIRO
{
    class Bootstapper
    {
        public Bootstapper()
        {
            MainWindow View;
            MainWindowPresenter Presenter;

            View = new MainWindow();
            // The presenter is built around the view before the updater, which takes the
            // presenter.
            Presenter = new MainWindowPresenter(View);
            new Updater(Presenter);
            // The window is shown only after the presenter and updater are wired to it.
            View.Show();
        }
    }
}
