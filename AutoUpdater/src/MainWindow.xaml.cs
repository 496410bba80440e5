/*
 * Builds the main window and, on construction, initializes the shared AutoUpdaterService instance
 * with an application name and two identifiers.
 */
using AutoUpdater.Services;
using System.Windows;

namespace AutoUpdater;

public partial class MainWindow
{
    public MainWindow()
    {
        InitializeComponent();
        AutoUpdaterService.Instance.Initialize("示例应用", "YOUR_APP_ID","YOUR_APP_SECRET");

    }
    private async void DataUpload_Click(object sender, RoutedEventArgs e)
    {
    }

}
