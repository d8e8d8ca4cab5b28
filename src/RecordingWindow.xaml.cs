using System.Windows;

namespace ScreenshotApp;

public partial class RecordingWindow : Window
{
    private readonly ScreenRecorder _recorder;

    public RecordingWindow(ScreenRecorder recorder)
    {
        _recorder = recorder;
        InitializeComponent();
        BtnStop.Content = Loc.T("rw_stop");
        // Top right of the work area, out of the way of most selections.
        Left = SystemParameters.WorkArea.Right - 180;
        Top = SystemParameters.WorkArea.Top + 20;
    }

    private void BtnStop_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Stopped here so closing the window any other way finishes the file too, before Closed is raised.
        _recorder.Stop();
        base.OnClosed(e);
    }
}
