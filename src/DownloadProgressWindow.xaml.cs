/*
 * Shows live progress for one WebView2 download and lets the user cancel it or open its folder. A
 * 200 ms dispatcher timer polls the operation's byte counts to draw the bar, speed and sizes. The
 * StateChanged event switches the window to its final completed or interrupted look. The _finished
 * flag is shared by all these paths: once it is set, timer ticks stop updating, the cancel button
 * becomes a close button, and closing no longer asks for confirmation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace ElriTec;

public partial class DownloadProgressWindow : Window
{
    private readonly CoreWebView2DownloadOperation _operation;
    private readonly DispatcherTimer _timer;
    private readonly string _filePath;
    /// <summary>
    /// Time and byte count at the previous update, so speed is computed as the difference between
    /// two updates.
    /// </summary>
    private DateTime _lastTime = DateTime.UtcNow;
    private double _lastBytes;
    /// <summary>
    /// Set once the download completes, is interrupted or is cancelled here; nothing sets it back
    /// to false.
    /// </summary>
    private bool _finished;

    public DownloadProgressWindow(CoreWebView2DownloadOperation operation)
    {
        InitializeComponent();
        _operation = operation;
        _filePath = operation.ResultFilePath;

        FileNameText.Text = Path.GetFileName(_filePath);
        PathText.Text = "保存到：" + Path.GetDirectoryName(_filePath);

        _operation.StateChanged += Operation_StateChanged;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) => UpdateProgress();
        _timer.Start();
        // Runs once immediately so the window shows a status before the first 200 ms tick.
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        if (_finished)
            return;

        double received = _operation.BytesReceived;
        double total = _operation.TotalBytesToReceive ?? 0;
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastTime).TotalSeconds;
        // Bytes per second since the previous update; the 1 ms floor avoids dividing by zero.
        // Example: 512,000 new bytes over 0.2 s gives 2,560,000 B/s, shown as "2.4 MB/s".
        var speed = (received - _lastBytes) / Math.Max(elapsed, 0.001);
        _lastBytes = received;
        _lastTime = now;

        // An unknown or zero total switches the bar to indeterminate mode and shows only the
        // amount downloaded so far.
        if (total > 0)
        {
            Progress.IsIndeterminate = false;
            Progress.Value = Math.Min(received / total * 100.0, 100.0);
            StatusText.Text = $"{FormatSize(received)} / {FormatSize(total)}（{FormatSize(speed)}/s）  {Progress.Value:0.#}%";
        }
        else
        {
            Progress.IsIndeterminate = true;
            StatusText.Text = $"已下载 {FormatSize(received)}（{FormatSize(speed)}/s）";
        }
    }

    private void Operation_StateChanged(object? sender, object e)
    {
        // Queued on the window's dispatcher so the controls are updated there; states other than
        // Completed and Interrupted leave the window unchanged.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_operation.State == CoreWebView2DownloadState.Completed)
            {
                _finished = true;
                _timer.Stop();
                Progress.IsIndeterminate = false;
                Progress.Value = 100;
                StatusText.Text = "下载完成（" + FormatSize(_operation.BytesReceived) + "）";
                Title = "下载完成";
                CancelBtn.Content = "关闭";
                OpenFolderBtn.Visibility = Visibility.Visible;
            }
            else if (_operation.State == CoreWebView2DownloadState.Interrupted)
            {
                _finished = true;
                _timer.Stop();
                StatusText.Text = "下载已取消或中断";
                Title = "下载已停止";
                CancelBtn.Content = "关闭";
            }
        }));
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_finished)
        {
            Close();
            return;
        }

        _finished = true;
        // Exceptions from Cancel are ignored so the window still switches to the cancelled state.
        try { _operation.Cancel(); } catch { }
        _timer.Stop();
        StatusText.Text = "下载已取消";
        Title = "下载已取消";
        CancelBtn.Content = "关闭";
    }

    private void OpenFolderBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_filePath}\"") { UseShellExecute = true });
        }
        catch { }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The base call runs first so a cancellation already set elsewhere is respected and no
        // prompt is shown.
        base.OnClosing(e);
        if (!e.Cancel)
        {
            if (!_finished)
            {
                var result = MessageBox.Show(this,
                    "下载尚未完成，确定要取消下载并关闭窗口吗？",
                    "取消下载",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question,
                    MessageBoxResult.Cancel);
                if (result != MessageBoxResult.OK)
                {
                    e.Cancel = true;
                    return;
                }
                try { _operation.Cancel(); } catch { }
            }
            _timer.Stop();
        }
    }

    private static string FormatSize(double bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        var i = 0;
        while (bytes >= 1024 && i < units.Length - 1)
        {
            bytes /= 1024;
            i++;
        }
        // Divides by 1024 until the value is below 1024 or GB is reached: 500 gives "500 B", 1536
        // gives "1.5 KB", and very large values stay in GB.
        return i == 0 ? $"{bytes:0} {units[i]}" : $"{bytes:0.#} {units[i]}";
    }
}
