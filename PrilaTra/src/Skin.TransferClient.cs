/*
 * Wires the setup transfer controls: the create and redeem buttons share one busy flag, run a
 * TransferClient request through a RelayCore HTTP client and write the outcome to the result text,
 * and redeeming asks for confirmation first.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PrilaTra
{
    partial class Skin
    {
        void SetupTransfer(Button create, Button redeem, TextBox code, TextBlock result, CancellationToken ct)
        {
            bool busy = false;
            void update()
            {
                create.IsEnabled = !busy;
                // Redeem needs a trimmed code of at least six ASCII letters, digits or hyphens;
                // "AB-12" has only five characters and leaves the button disabled.
                redeem.IsEnabled = !busy && code.Text.Trim() is { Length: >= 6 } value && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
            }
            async Task run(bool use)
            {
                if (use && MessageBox.Show(window, "Move the source license and its server playlists to this Windows device?", "Setup Transfer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                busy = true;
                update();
                result.Text = "Contacting GALRETO…";
                try
                {
                    using var http = RelayCore.Client();
                    result.Text = await new TransferClient(http).Execute(DeviceMac(), DeviceProof(), use ? code.Text : null, ct);
                }
                catch (OperationCanceledException)
                {
                    // Once ct is cancelled, no text or button state is touched; a cancellation
                    // while ct is still live is reported as a timeout.
                    if (!ct.IsCancellationRequested) result.Text = "Transfer request timed out; verify the account before trying again.";
                }
                catch (Exception exception)
                {
                    // IOException messages are shown as they are; any other failure gets a generic
                    // text.
                    if (!ct.IsCancellationRequested) result.Text = exception is IOException ? exception.Message : "Transfer service unavailable.";
                }
                finally
                {
                    busy = false;
                    if (!ct.IsCancellationRequested) update();
                }
            }
            code.TextChanged += (_, _) => update();
            create.Click += (_, _) => run(false);
            redeem.Click += (_, _) => run(true);
            update();
        }
    }
}
