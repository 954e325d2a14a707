/*
 * Text window that hides instead of closing, so the same instance can be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using ThemeLibrary;

namespace SoulFormula
{
    /// <summary>
    /// Логика взаимодействия для TextWindow.xaml
    /// </summary>
    public partial class TextWindow : ThemedWindow
    {
        public bool AllowClose = false;
        public TextWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Set AllowClose to true before calling Close to really close the window.
            if (!AllowClose) { e.Cancel = true; Hide(); }
            base.OnClosing(e);
        }
    }
}
