using System.Windows;
using SoulFormula.UI;
using ThemeLibrary;

namespace SoulFormula
{
    /// <summary>
    /// The application. It creates the main window itself, after the theme is in place: the
    /// window's constructor already builds tables and charts from the theme's brushes.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Нет ещё ни одного окна, которое надо перерисовывать: тема применяется без события,
            // а кисти Palette записываются сразу следом.
            ThemeManager.Apply(ThemePicker.Saved(), false);
            Palette.Sync();

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
