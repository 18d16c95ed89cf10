/*
 * Starts a WPF demo that first hands control to Velopack's startup handling, then shows one
 * window. The window displays the running version, a click counter saved under the user's AppData
 * folder, and an update check. When the app is installed, the check runs once after the window
 * loads and again on each button press. Both triggers share CheckForUpdatesAsync, and a flag keeps
 * two checks from running at once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Velopack;

namespace VelopackDemo;

internal static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Placed before the Application is created so Velopack's startup handling runs ahead of
        // any UI.
        VelopackApp.Build().Run();

        var application = new Application();
        application.Run(new DemoWindow());
    }
}

internal sealed class DemoWindow : Window
{
    private const string UpdateUrl = "https://updates.example/velopack/";
    private readonly string stateFile;
    private readonly TextBlock counterText = new() { FontSize = 15, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock statusText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button checkButton = new() { Content = "Проверить обновления", Width = 190 };
    /// <summary>
    /// Loaded from the state file once in the constructor, then written back after every increment.
    /// </summary>
    private int counter;
    /// <summary>
    /// True while a check is in progress; set and cleared only in CheckForUpdatesAsync.
    /// </summary>
    private bool checking;

    internal DemoWindow()
    {
        stateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AnalystVelopackDemo",
            "counter.txt");

        Title = "Velopack Demo Аналитик";
        Width = 500;
        Height = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = panel;

        panel.Children.Add(new TextBlock
        {
            Text = "Пробная доставка обновлений Velopack",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 18)
        });

        // AllowVersionDowngrade lets the manager offer a feed release even when it is older than
        // the installed one.
        var manager = new UpdateManager(
            UpdateUrl,
            new UpdateOptions { AllowVersionDowngrade = true });
        // Uses Velopack's installed version first, then the assembly version, then a fixed text if
        // both are null.
        var version = manager.CurrentVersion?.ToString()
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "неизвестна";

        panel.Children.Add(new TextBlock
        {
            Text = $"Версия: {version}{(manager.IsInstalled ? "" : " (без установки)")}",
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 12)
        });

        counter = LoadCounter();
        panel.Children.Add(counterText);
        UpdateCounterText();

        var incrementButton = new Button
        {
            Content = "Увеличить счётчик",
            Width = 170,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14)
        };
        incrementButton.Click += (_, _) =>
        {
            counter++;
            // File.WriteAllText does not create missing folders, so the parent directory is
            // created on each click before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
            File.WriteAllText(stateFile, counter.ToString());
            UpdateCounterText();
        };
        panel.Children.Add(incrementButton);

        checkButton.HorizontalAlignment = HorizontalAlignment.Left;
        checkButton.Margin = new Thickness(0, 0, 0, 10);
        checkButton.Click += async (_, _) => await CheckForUpdatesAsync(manager);
        panel.Children.Add(checkButton);

        statusText.Text = manager.IsInstalled
            ? "Проверка обновлений при запуске."
            : "Для проверки обновлений установите приложение через Setup.exe.";
        panel.Children.Add(statusText);

        // Without an installation, no automatic check is wired up and the button stays disabled
        // for the window's lifetime.
        if (manager.IsInstalled)
        {
            Loaded += async (_, _) => await CheckForUpdatesAsync(manager);
        }
        else
        {
            checkButton.IsEnabled = false;
        }
    }

    private async Task CheckForUpdatesAsync(UpdateManager manager)
    {
        // Stops overlapping checks, for example a button press while the on-load check is still
        // awaiting the server.
        if (checking)
        {
            return;
        }

        checking = true;
        checkButton.IsEnabled = false;
        try
        {
            statusText.Text = "Проверка обновлений...";
            var update = await manager.CheckForUpdatesAsync();
            // A null result means the feed has no release to move to.
            if (update is null)
            {
                statusText.Text = "Установлена актуальная версия.";
                return;
            }

            var choice = MessageBox.Show(
                $"Доступна версия {update.TargetFullRelease.Version}. Закрыть приложение и обновить его?",
                "Обновление Velopack",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (choice != MessageBoxResult.Yes)
            {
                statusText.Text = "Обновление отложено до следующего запуска.";
                return;
            }

            statusText.Text = "Загрузка обновления...";
            await manager.DownloadUpdatesAsync(update);
            // Applies only the update that was just downloaded and restarts the app.
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception error)
        {
            // Download and network failures are shown in the status line rather than thrown, so
            // the window stays usable.
            statusText.Text = "Не удалось проверить или установить обновление: " + error.Message;
        }
        finally
        {
            // Runs on every exit path, including the early returns above, so the button is always
            // re-enabled afterwards.
            checking = false;
            checkButton.IsEnabled = true;
        }
    }

    private int LoadCounter()
    {
        // A missing file or unparsable text gives 0; for example, a file containing "7" gives 7,
        // while "abc" gives 0.
        return File.Exists(stateFile) && int.TryParse(File.ReadAllText(stateFile), out var value)
            ? value
            : 0;
    }

    private void UpdateCounterText()
    {
        counterText.Text = "Счётчик в %AppData%: " + counter;
    }
}
