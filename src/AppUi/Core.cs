/*
 * Builds the WPF license chip shown in the main window. It is a clickable pill with account, level
 * and expiry text, plus an action menu, a lease-status label and an admin button. The chip text
 * comes from the shared LicenseCenter.State. Render runs at construction, on every
 * LicenseCenter.Changed event, and whenever RenderLease sees a kernel result that differs from the
 * previous one. RenderLease runs every 10 seconds and on network changes; it re-queries kernel
 * status, stores it in shared state and may ask the host window to renew the license.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using System.Windows.Threading;
using TelsaTro.AppCore;
using ZXing;
using ZXing.Common;

namespace TelsaTro.AppUi {
    /// <summary>
    /// Small styling helpers used by the chip; colors are passed as hex strings.
    /// </summary>
    internal static class LicUi {
        /// <summary>
        /// Any string that BrushConverter cannot parse yields gray instead of an exception, so a
        /// bad color never breaks UI construction.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush BrushOf(string hex) {
            try { return (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex); } catch { return System.Windows.Media.Brushes.Gray; }
        }
        /// <summary>
        /// Returns a new TextBox style on each call with padding, a light border, 13pt text and a
        /// white background.
        /// </summary>
        public static Style Inp() {
            var s = new Style(typeof(TextBox));
            s.Setters.Add(new Setter(TextBox.PaddingProperty, new Thickness(11,9,11,9)));
            s.Setters.Add(new Setter(TextBox.BorderBrushProperty, BrushOf("#D9D9D9")));
            s.Setters.Add(new Setter(TextBox.BorderThicknessProperty, new Thickness(1)));
            s.Setters.Add(new Setter(TextBox.FontSizeProperty, 13.0));
            s.Setters.Add(new Setter(TextBox.BackgroundProperty, Brushes.White));
            return s;
        }
        public static void PlainBtn(Button b) {
            b.Background = Brushes.White; b.BorderThickness = new Thickness(1); b.BorderBrush = BrushOf("#D9D9D9");
        }
    }

    /// <summary>
    /// Owns the chip controls and keeps them in sync with LicenseCenter; all UI updates are
    /// marshalled onto the chip's dispatcher.
    /// </summary>
    public sealed class LicenseChip {
        private readonly MainWindow host;
        private System.Windows.Threading.DispatcherTimer leaseTimer;
        /// <summary>
        /// Unix seconds of the last renewal request made by RenderLease. It starts at 0, so the
        /// first stale lease triggers a renewal at once.
        /// </summary>
        private long lastRenewTry;
        public readonly TextBlock ChipText = new TextBlock { FontSize = 12, Foreground = LicUi.BrushOf("#1668DC"), VerticalAlignment = VerticalAlignment.Center };
        public readonly Border Chip = new Border { Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "点击查看授权操作" };
        public readonly TextBlock LeaseLabel = new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8,0,0,0) };
        public readonly Button AdminBtn = new Button { Content = "🛠️ 后台管理", Visibility = Visibility.Collapsed };
        private readonly ContextMenu menu = new ContextMenu();
        /// <summary>
        /// Last lease text shown; the label is touched only when the new status differs.
        /// </summary>
        private string lastLease = "";
        /// <summary>
        /// Last kernel signature rendered. It starts empty, so the first RenderLease always calls
        /// Render.
        /// </summary>
        private string lastKernelSig = "";
        /// <summary>
        /// With fetchKernel false, the background kernel query and the immediate RenderLease are
        /// skipped. The timer still starts, so the lease label fills in on the first tick, up to 10
        /// seconds later.
        /// </summary>
        public LicenseChip(MainWindow host, bool fetchKernel = true) {
            this.host = host;
            Chip.CornerRadius = new CornerRadius(14);
            Chip.Background = LicUi.BrushOf("#F0F7FF"); Chip.BorderBrush = LicUi.BrushOf("#BAE0FF");
            Chip.BorderThickness = new Thickness(1); Chip.Padding = new Thickness(10, 4, 10, 4);
            Chip.Child = ChipText;
            Chip.MouseEnter += (s, e) => Chip.Background = LicUi.BrushOf("#E6F4FF");
            Chip.MouseLeave += (s, e) => Chip.Background = LicUi.BrushOf("#F0F7FF");
            // Without a token, a click opens the login dialog in "wx" mode instead of the menu.
            Chip.MouseLeftButtonUp += (s, e) => {
                if (string.IsNullOrEmpty(LicenseCenter.State.Token)) { host.ShowLogin("", "wx"); }
                else { menu.PlacementTarget = Chip; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; menu.IsOpen = true; }
            };
            AdminBtn.Padding = new Thickness(8, 3, 8, 3); AdminBtn.Margin = new Thickness(8, 0, 0, 0); AdminBtn.FontSize = 11;
            AdminBtn.Foreground = LicUi.BrushOf("#1A73E8"); AdminBtn.Background = LicUi.BrushOf("#FFFFFF"); AdminBtn.BorderBrush = LicUi.BrushOf("#D0D7E2"); AdminBtn.BorderThickness = new Thickness(1);
            AdminBtn.Click += (s, e) => {
                // TrimEnd keeps a server value ending in "/" from producing a doubled slash. A
                // browser launch failure is swallowed, but the click is still logged.
                string url = LicenseCenter.Server.TrimEnd('/') + "/admin";
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
                CommandLog.Record("admin:open");
            };
            BuildMenu();
            LicenseCenter.Changed += Render;
            Render();
            if (fetchKernel) {
                // The dispatcher is captured on the UI thread because the query runs on a pool
                // thread. Render is then invoked back on the UI thread; failures in either step
                // leave the previous state shown.
                var chipDispatcher = Chip.Dispatcher;
                Task.Run(() => {
                    try { LicenseCenter.State.Kernel = LicenseCenter.KernelStatus(); } catch { }
                    try { chipDispatcher.Invoke(Render); } catch { }
                });
            }
            // DispatcherTimer ticks on the UI thread, so RenderLease can set the label directly.
            leaseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            leaseTimer.Tick += (s, e) => RenderLease();
            leaseTimer.Start();
            if (fetchKernel) RenderLease();
            try {
                // NetworkChange events arrive off the UI thread, hence Dispatcher.Invoke. The
                // outer try only guards the subscription itself.
                NetworkChange.NetworkAddressChanged += (s, e) => { try { Chip.Dispatcher.Invoke(RenderLease); } catch { } };
                NetworkChange.NetworkAvailabilityChanged += (s, e) => { try { Chip.Dispatcher.Invoke(RenderLease); } catch { } };
            } catch { }
        }
        /// <summary>
        /// Items are created once. Each time the menu opens, visibility is recomputed from the
        /// token: logged out shows the two login entries; logged in shows pay, redeem, refresh and
        /// logout.
        /// </summary>
        private void BuildMenu() {
            MenuItem miWx = Item("微信登录（扫码）", () => host.ShowLogin("", "wx"));
            MenuItem miLogin = Item("🔑 登录 / 切换账号", () => host.ShowLogin("", "wx"));
            MenuItem miPay = Item("💳 开通会员", () => host.ShowPay());
            MenuItem miRedeem = Item("🎁 兑换授权码", () => host.ShowRedeem());
            MenuItem miRefresh = Item("🔄 刷新会员状态", () => host.RefreshLicenseFlow(false));
            MenuItem miOut = Item("🚪 退出登录", () => host.LogoutFlow());
            menu.Items.Add(miWx); menu.Items.Add(miLogin); menu.Items.Add(miPay); menu.Items.Add(miRedeem); menu.Items.Add(miRefresh); menu.Items.Add(miOut);
            menu.Opened += (s, e) => {
                bool logged = !string.IsNullOrEmpty(LicenseCenter.State.Token);
                miWx.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
                miLogin.Visibility = logged ? Visibility.Collapsed : Visibility.Visible;
                miPay.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
                miRedeem.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
                miRefresh.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
                miOut.Visibility = logged ? Visibility.Visible : Visibility.Collapsed;
            };
        }
        /// <summary>
        /// The menu closes before the action runs. An exception is recorded in CommandLog by type
        /// name only and is not rethrown.
        /// </summary>
        private MenuItem Item(string text, Action fn) {
            var mi = new MenuItem { Header = text, Padding = new Thickness(14, 9, 14, 9), FontSize = 13 };
            mi.Click += (s, e) => { menu.IsOpen = false; try { fn(); } catch (Exception ex) { CommandLog.Record("licmenu-error:" + ex.GetType().Name); } };
            return mi;
        }
        /// <summary>
        /// A cached kernel result takes precedence over LicenseCenter.Evaluate. If the kernel
        /// result is not ok, a stored expiry still in the future is shown as an active membership
        /// with an offline note. Otherwise an expired reason is shown, chosen from the kernel
        /// level. If the kernel result is ok, an expire of 0 means permanent; for example, level
        /// "trial" with expire 0 shows the trial label followed by the permanent text.
        /// </summary>
        public void Render() {
            LicenseState st = LicenseCenter.State;
            // Code-mode licenses show a fixed label instead of the masked account id.
            string who = st.Mode == "code" ? "授权版" : LicenseCenter.MaskId(st.Id);
            string content;
            var k = st.Kernel;
            if (k != null) {
                if (!LicenseCenter.Truthy(k, "ok")) {
                    long kexpire = st.Expire;
                    long know = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    if (kexpire > 0 && kexpire > know) {
                        content = "👤 " + who + " · 会员 · 至 " + LicenseCenter.FmtDate(kexpire) + "（离线校验中，请联网刷新会员状态）";
                    } else {
                        string levelReason = string.Equals(LicenseCenter.Str(k, "level"), "trial", StringComparison.OrdinalIgnoreCase) ? "试用已到期" : "会员已到期";
                        content = "🔒 " + who + " · " + levelReason;
                    }
                } else {
                    string klevel = LicenseCenter.Str(k, "level");
                    string kteam = klevel == "code" ? "授权码" : klevel == "trial" ? "试用中" : klevel == "admin" ? "管理员" : "会员";
                    long kexpire = LicenseCenter.Num(k, "expire");
                    content = "👤 " + who + " · " + kteam + " · " + (kexpire > 0 ? "至 " + LicenseCenter.FmtDate(kexpire) : "永久有效");
                }
            } else {
                // Without kernel data, Evaluate decides. An ok but inactive membership shows an
                // expired reason and an activate hint. A failed evaluation shows its translated
                // reason, with a login hint when there is no token or an open/redeem hint when
                // there is one.
                var ev = LicenseCenter.Evaluate();
                if (LicenseCenter.Truthy(ev, "ok")) {
                    bool active = LicenseCenter.MembershipActive(ev);
                    if (!active) {
                        string reason = st.Level == "trial" ? "试用已到期" : "会员已到期";
                        content = "🔒 " + who + " · " + reason + "　去激活";
                    } else {
                        string team = st.Level == "code" ? "授权码" : st.Level == "trial" ? "试用中" : st.Level == "admin" ? "管理员" : "会员";
                        content = "👤 " + who + " · " + team + " · " + (st.Expire > 0 ? "至 " + LicenseCenter.FmtDate(st.Expire) : "永久有效");
                    }
                } else content = "⚠️ " + AuthGate.TextOf(LicenseCenter.Str(ev, "reason")) + "　" + (st.Token.Length > 0 ? "去开通 / 兑换" : "去登录");
            }
            ChipText.Text = content;
            // The admin button appears when the kernel result has an admin flag or reason "admin",
            // or when an admin.key file exists in the base directory or its bin subfolder. The
            // file checks repeat on every Render.
            bool isAdmin = (k != null && (LicenseCenter.Truthy(k, "admin") || string.Equals(LicenseCenter.Str(k, "reason"), "admin", StringComparison.OrdinalIgnoreCase)))
                        || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "admin.key"))
                        || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "admin.key"));
            AdminBtn.Visibility = isAdmin ? Visibility.Visible : Visibility.Collapsed;
        }
        private void RenderLease() {
            // The fresh result overwrites the shared State.Kernel, so the next Render (and any
            // other reader) sees it.
            var kernel = LicenseCenter.KernelStatusFresh();
            LicenseCenter.State.Kernel = kernel;
            // The signature folds ok or reason, level and expire into one string, for example
            // "ok|trial|0", or "none" for no result. Render runs only when the signature changes,
            // so unchanged 10-second ticks do not repaint the chip.
            string kernelSig = kernel == null ? "none" : ((LicenseCenter.Truthy(kernel, "ok") ? "ok" : LicenseCenter.Str(kernel, "reason")) + "|" + LicenseCenter.Str(kernel, "level") + "|" + LicenseCenter.Num(kernel, "expire"));
            if (kernelSig != lastKernelSig) { lastKernelSig = kernelSig; try { Render(); } catch { } }
            string status; Brush brush;
            // Checks run in priority order: a null result is unauthorized; admin is green even if
            // ok is false; not ok is red; leaseOk present and false is amber. A missing leaseOk
            // key counts as normal.
            if (kernel == null) { status = "未授权"; brush = LicUi.BrushOf("#EF4444"); }
            else if (LicenseCenter.Truthy(kernel, "admin") || string.Equals(LicenseCenter.Str(kernel, "reason"), "admin", StringComparison.OrdinalIgnoreCase)) { status = "管理员·离线可用"; brush = LicUi.BrushOf("#16A34A"); }
            else if (!LicenseCenter.Truthy(kernel, "ok")) { status = "未授权"; brush = LicUi.BrushOf("#EF4444"); }
            else if (kernel.ContainsKey("leaseOk") && !LicenseCenter.Truthy(kernel, "leaseOk")) {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // An online success less than 120 seconds ago shows "checking" without renewing.
                if (LicenseCenter.LastOnlineOkTs > 0 && (now - LicenseCenter.LastOnlineOkTs) < 120) { status = "联网·校验中"; brush = LicUi.BrushOf("#D97706"); }
                else {
                    // Renewal requests are throttled to one per 120 seconds. With 10-second ticks,
                    // after a renewal at t, the next one fires at the tick at t+130.
                    if ((now - lastRenewTry) > 120) { lastRenewTry = now; try { host.RefreshLicenseFlow(true); } catch { } }
                    status = "租约待续·校验中"; brush = LicUi.BrushOf("#D97706");
                }
            }
            else { status = "联网·正常"; brush = LicUi.BrushOf("#16A34A"); }
            // The brush is fixed by the status text, so an identical status needs no update.
            if (status == lastLease) return;
            lastLease = status; LeaseLabel.Text = status; LeaseLabel.Foreground = brush;
        }
    }
}
