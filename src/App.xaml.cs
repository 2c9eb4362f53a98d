/*
 * Starts the app: loads the saved language, asks for one through a picker on first run, turns on
 * automatic translation of window text, then shows the main window; any startup exception is shown
 * in a message box and ends the process with exit code -1.
 */
using System;
using System.Windows;

namespace PdfTextEditor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // 메인 창을 띄우기 전까지는 창이 0개이므로 기본 OnLastWindowClose 정책이 곧바로 종료됨 — 메인 창 표시 전까지는 명시적 종료 모드로 변경
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                Loc.LoadSaved();
                if (!AppSettings.HasLanguagePreference())
                {
                    var picker = new LanguagePickerWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                    // Closing or cancelling the picker falls back to "ko".
                    if (picker.ShowDialog() == true)
                        Loc.SetLanguage(picker.SelectedLanguage);
                    else
                        Loc.SetLanguage("ko");
                }
                DisplayTextTranslator.Enable();

                var main = new MainWindow();
                MainWindow = main;
                main.Show();
                // Set only after Show, so closing the main window now ends the app.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception ex)
            {
                MessageBox.Show("프로그램 시작 중 오류가 발생했습니다.\n\n" + ex,
                    "PdfTextEditor 시작 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(-1);
            }
        }
    }
}
