/*
 * Sends one message to every member of the loaded recipient list, either through the WhatsApp
 * Cloud API when it is configured or by opening each chat for a person to send. Filter picks the
 * list, and Start_Click walks it one member at a time, filling the template per member, counting
 * the daily quota and pausing between messages. _cts is shared by Start and Stop: it exists only
 * while a run is going, and Stop cancels the pending send or wait, which ends the run in the catch
 * block.
 */
using System.Windows;
using System.Windows.Controls;
using ValtaLin.Data;
using ValtaLin.Services;

namespace ValtaLin.Pages;

public partial class BulkPage : UserControl, IPage
{
    /// <summary>
    /// The list last loaded for the current filter; a run sends to this list, not to what the grid
    /// shows later.
    /// </summary>
    private List<AlertRow> _rows = new();
    /// <summary>
    /// Non-null only during a run; finally resets it, whether the run finished, hit the limit,
    /// failed or was stopped.
    /// </summary>
    private CancellationTokenSource? _cts;

    public BulkPage() => InitializeComponent();

    public void OnShow(object? arg) => Load();

    private void Load()
    {
        // Filter items follow Db.Recipients: 0 all, 1 active, 2 ending soon, 3 expired, 4 owing.
        _rows = Db.Recipients(Filter.SelectedIndex, int.Parse(Db.Setting("alertDays", "3")));
        Grid.ItemsSource = _rows;
        CountText.Text = $"{_rows.Count} مشترك";
        Quota.Text = WhatsApp.QuotaText;
    }

    private void Filter_Changed(object s, SelectionChangedEventArgs e) { if (IsLoaded) Load(); }

    private async void Start_Click(object s, RoutedEventArgs e)
    {
        var message = Message.Text.Trim();
        if (message.Length == 0) { Ui.Info("اكتب الرسالة الأول"); return; }
        // A second Start while a run is going is ignored rather than starting a parallel run on
        // the same quota.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        int sent = 0, failed = 0;
        string? lastError = null;
        // Load assigns a new list to _rows, so changing the filter mid-run does not disturb the
        // loop, which keeps the list it started with.
        var rows = _rows;
        try
        {
            foreach (var r in rows)
            {
                // The quota is checked before each message, so a run started near the limit sends
                // only what is left; return still passes through finally.
                if (WhatsApp.SentToday() >= WhatsApp.DailyLimit) { Progress.Text = $"وصلت للحد اليومي ({WhatsApp.DailyLimit} رسالة) — كمّل بكره"; return; }
                Progress.Text = $"بيتبعت لـ {r.Name} — اتبعت {sent} من {rows.Count}" + (lastError != null ? $"\nآخر غلطة: {lastError}" : "");
                var text = WhatsApp.Fill(message, r);
                // Without the Cloud API each chat opens in WhatsApp and the person presses send.
                var err = WaCloud.Configured ? await WaCloud.SendAsync(r.Phone, text, ct)
                    : WhatsApp.Open(r.Phone, text) ? null : "رقم الموبايل مش صحيح";
                // A Stop pressed while the send was awaited ends the run here, before the counting
                // and the pause.
                ct.ThrowIfCancellationRequested();
                // A failed member uses no quota and gets no pause; the run moves straight to the
                // next one, keeping only the latest error for the progress text.
                if (err != null) { failed++; lastError = $"{r.Name}: {err}"; continue; }
                WhatsApp.BumpSent();
                sent++;
                Quota.Text = WhatsApp.QuotaText;
                // Cancelling during this wait throws TaskCanceledException, which the
                // OperationCanceledException handler also catches.
                await Task.Delay(TimeSpan.FromSeconds(WhatsApp.NextGap()), ct);
                // With BreakEvery 20, the long break comes after the 20th, 40th, 60th successful
                // message; 0 turns breaks off.
                if (WhatsApp.BreakEvery > 0 && sent % WhatsApp.BreakEvery == 0)
                {
                    Progress.Text = $"استراحة {WhatsApp.BreakMinutes} دقيقة — اتبعت {sent}";
                    await Task.Delay(TimeSpan.FromMinutes(WhatsApp.BreakMinutes), ct);
                }
            }
            Progress.Text = $"خلص ✔ اتبعت {sent} رسالة" + (failed > 0 ? $" و{failed} ماتبعتتش\nآخر غلطة: {lastError}" : "");
        }
        catch (OperationCanceledException) { Progress.Text = $"اتوقف — اتبعت {sent} رسالة"; }
        finally { _cts = null; }
    }

    /// <summary>
    /// When no run is going _cts is null and this does nothing.
    /// </summary>
    private void Stop_Click(object s, RoutedEventArgs e) => _cts?.Cancel();
}
