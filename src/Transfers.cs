/*
 * Keeps a record of each upload and download and shows them on a page. A worker calls
 * Transfers.Begin, then feeds progress through Add (byte counts) or Report (absolute totals), and
 * ends with Finish. Transfers holds one shared newest-first list under a lock. TransfersPage polls
 * it once a second while shown and rebuilds every row from a copy, so it never holds the lock
 * while drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Torvorix;

public enum TransferState { Running, Finished, Cancelled, Failed }

public sealed class Transfer
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Name { get; }
    public string Connection { get; }
    public bool IsUpload { get; }
    public long Total { get; }
    public long Bytes { get; private set; }
    public double Speed { get; private set; }
    public DateTime Started { get; }
    public TransferState State { get; private set; }
    public string? Error { get; private set; }
    public bool CancelRequested { get; private set; }

    public Transfer(string name, string connection, bool isUpload, long total)
    {
        Name = name; Connection = connection; IsUpload = isUpload; Total = total;
        Started = DateTime.Now;
        // UTC is used for the rate sampling so local clock shifts cannot distort elapsed time;
        // Started stays local because it is only shown as HH:mm.
        lastSample = DateTime.UtcNow;
    }

    /// <summary>
    /// Only sets a flag: the worker has to check CancelRequested itself, and Finish reads it to
    /// decide between Cancelled and Failed.
    /// </summary>
    public void Cancel() => CancelRequested = true;

    // Worker pools report absolute progress.
    public void Report(long bytes, double speed)
    {
        Bytes = bytes;
        Speed = speed;
    }

    /// <summary>
    /// Speed is recomputed at most once a second and keeps its old value in between; for example,
    /// 3,000,000 bytes added over 1.5 s since the last sample gives 2,000,000 bytes/s.
    /// </summary>
    public void Add(long bytes)
    {
        Bytes += bytes;
        var now = DateTime.UtcNow;
        if ((now - lastSample).TotalSeconds < 1) return;
        Speed = (Bytes - sampled) / (now - lastSample).TotalSeconds;
        sampled = Bytes;
        lastSample = now;
    }

    public void Finish(Exception? error = null)
    {
        // On success Bytes is set to Total, so the finished row shows the full size even if the
        // counted bytes fell short.
        if (error == null) Bytes = Total;
        // Any error that arrives after Cancel was requested counts as Cancelled, whatever its
        // type; otherwise only OperationCanceledException does.
        State = error == null ? TransferState.Finished :
                CancelRequested || error is OperationCanceledException ? TransferState.Cancelled :
                TransferState.Failed;
        Error = error?.Message;
    }

    private DateTime lastSample;
    private long sampled;
}

public static class Transfers
{
    private const int Keep = 200;
    private static readonly List<Transfer> Items = new();

    public static Transfer Begin(string name, string connection, bool upload, long total)
    {
        var transfer = new Transfer(name, connection, upload, total);
        lock (Items)
        {
            // Newest goes first; once the list exceeds 200, the last and oldest entry is dropped,
            // whatever its state.
            Items.Insert(0, transfer);
            if (Items.Count > Keep) Items.RemoveAt(Items.Count - 1);
        }
        return transfer;
    }

    public static List<Transfer> All()
    {
        // Returns a copy so callers can enumerate while workers keep adding.
        lock (Items) return Items.ToList();
    }

    public static void Remove(IEnumerable<Transfer> transfers)
    {
        lock (Items) foreach (var t in transfers) Items.Remove(t);
    }
}

// A list of what is moving over the drives: uploads and downloads, what runs, what failed, what was
// cancelled. Finished ones stay until you clear them.
public sealed class TransfersPage : DockPanel
{
    public TransfersPage()
    {
        LastChildFill = true;
        list.Margin = new Thickness(16);

        // Clears every entry that is not running, then redraws straight away rather than waiting
        // for the next tick.
        clear = UiHelpers.Action("Clear", () => { Transfers.Remove(Transfers.All().Where(t => t.State is not TransferState.Running)); Fill(); });

        var bar = new DockPanel { LastChildFill = false, Margin = new Thickness(12, 12, 12, 12) };
        DockPanel.SetDock(clear, Dock.Right);
        bar.Children.Add(clear);
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);
        Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        ticker.Interval = TimeSpan.FromSeconds(1);
        ticker.Tick += (_, _) => Fill();
        // The timer runs only while the page is loaded, so a hidden page does no polling.
        Loaded += (_, _) => { Fill(); ticker.Start(); };
        Unloaded += (_, _) => ticker.Stop();
    }

    private void Fill()
    {
        var all = Transfers.All();
        // Clear is enabled only when at least one entry has ended.
        clear.IsEnabled = all.Any(t => t.State is not TransferState.Running);

        list.Children.Clear();
        if (all.Count == 0)
        {
            var title = UiHelpers.Text("No transfers yet", 16, bold: true);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            var hint = UiHelpers.Text("Uploads and downloads appear here while they run.", 13, muted: true);
            hint.HorizontalAlignment = HorizontalAlignment.Center;
            list.Children.Add(UiHelpers.Spaced(title, 70));
            list.Children.Add(UiHelpers.Spaced(hint, 6));
            return;
        }
        foreach (var transfer in all) list.Children.Add(Row(transfer));
    }

    private UIElement Row(Transfer transfer)
    {
        var icon = new TextBlock { Text = transfer.IsUpload ? "\uE74A" : "\uE74B", FontFamily = UiHelpers.IconFont,
            FontSize = 18, Margin = new Thickness(0, 2, 12, 0) };

        var body = new StackPanel();
        body.Children.Add(UiHelpers.Text(transfer.Name, 13));
        // The bar appears only for a running transfer with a known size; Math.Min clamps it when
        // more bytes are counted than expected.
        if (transfer.State == TransferState.Running && transfer.Total > 0)
        {
            body.Children.Add(UiHelpers.Spaced(new ProgressBar { Maximum = transfer.Total,
                Value = Math.Min(transfer.Bytes, transfer.Total), Height = 4 }, 4));
        }
        body.Children.Add(UiHelpers.Spaced(UiHelpers.Text(Detail(transfer), 12, muted: true, wrap: true), 3));

        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        line.Children.Add(icon);
        // The Cancel button is added before the body so it docks right, and the body, added last,
        // fills the rest.
        if (transfer.State == TransferState.Running)
        {
            var cancel = UiHelpers.Action("Cancel", transfer.Cancel);
            cancel.Padding = new Thickness(10, 3, 10, 3);
            DockPanel.SetDock(cancel, Dock.Right);
            line.Children.Add(cancel);
        }
        line.Children.Add(body);
        return line;
    }

    /// <summary>
    /// Speed appears only above 1024 bytes/s; a failure with no message falls back to the
    /// translated "Failed".
    /// </summary>
    private static string Detail(Transfer t) => t.State switch
    {
        TransferState.Running => t.Connection + " · " + Localizer.Translate("{0} of {1}", UiHelpers.Bytes(t.Bytes), UiHelpers.Bytes(t.Total)) +
                                 (t.Speed > 1024 ? " · " + UiHelpers.Bytes((long)t.Speed) + "/s" : ""),
        TransferState.Finished => $"{t.Connection} · {UiHelpers.Bytes(t.Total)} · {t.Started:HH:mm}",
        TransferState.Cancelled => Localizer.Translate("{0} · Cancelled", t.Connection),
        _ => t.Connection + " · " + (t.Error ?? Localizer.Translate("Failed")),
    };

    private readonly DispatcherTimer ticker = new();
    private readonly StackPanel list = new();
    private readonly Button clear;
}
