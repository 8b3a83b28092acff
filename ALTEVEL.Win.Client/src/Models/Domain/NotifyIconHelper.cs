/*
 * Builds and owns the system tray icon, whose WinForms context menu has a display entry and an
 * exit entry that raise the Show and Close events. Two icons are loaded from the application's
 * pack resources, and ChangeIcon switches between them by connection status. A left click opens
 * the menu through a non-public NotifyIcon method found by reflection, and a double click hides
 * the menu and raises Show. The exit entry is hidden while the policy status forces VPN. Every
 * icon, font, menu item, the tray icon and the subscription are added to one CompositeDisposable,
 * which Dispose releases together.
 */
#nullable disable
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Properties;
using Prism.Services.Dialogs;
using Reactive.Bindings.Extensions;
using System;
using System.Drawing;
using System.IO;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Forms;

namespace ALTEVEL.Win.Client.Models.Domain;

public sealed class NotifyIconHelper : IDisposable
{
    private readonly CompositeDisposable _disposables = [];
    private readonly Icon _icon_conn;
    private readonly Icon _icon_disconn;

    public NotifyIconHelper(ObservablePolicyStatus observablePolicyStatus)
    {
        // Empty handlers keep both events non-null, so ShowExec and CloseExec can raise them even
        // when nobody has subscribed.
        Show += (a, e) => { };
        Close += (a, e) => { };

        // ToolStripManager.Renderer is static, so this renderer applies across the whole process,
        // not just to this menu.
        ToolStripManager.Renderer = new CustomRenderer();

        using (Stream s = System.Windows.Application.GetResourceStream(new("pack://application:,,,/Images/icons/connected_96.ico")).Stream)
        {
            _icon_conn = new Icon(s).AddTo(_disposables);
        }

        using (Stream s = System.Windows.Application.GetResourceStream(new("pack://application:,,,/Images/icons/disconnected_96.ico")).Stream)
        {
            _icon_disconn = new Icon(s).AddTo(_disposables);
        }

        ContextMenuStrip menu = new ContextMenuStrip
        {
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            ShowImageMargin = false,
            LayoutStyle = ToolStripLayoutStyle.Flow,
            AutoSize = true,
            Font = new Font("Yu Gothic UI Light", 9f).AddTo(_disposables)
        }.AddTo(_disposables);

        // Items returned by Add are also registered for disposal along with the menu.
        menu.Items.Add(Resources.icon_menu_display, null, ShowExec).AddTo(_disposables);
        menu.Items.Add(new ToolStripSeparator { Margin = Padding.Empty, Padding = Padding.Empty }.AddTo(_disposables));
        ToolStripItem exitButton = menu.Items.Add(Resources.icon_menu_exit, null, CloseExec).AddTo(_disposables);

        // Non-separator items get 4 px above and below and 24 by 16 px of inner padding, which
        // makes a tall, wide click target, while separators keep zero spacing.
        Padding itemMargin = new(0, 4, 0, 4);
        Padding itemPadding = new(24, 16, 24, 16);
        foreach (ToolStripItem item in menu.Items)
        {
            if (item is not ToolStripSeparator)
            {
                item.Margin = itemMargin;
                item.Padding = itemPadding;
                item.Dock = DockStyle.Fill;
                item.TextAlign = ContentAlignment.MiddleCenter;
                // Automatic sizing is turned off so the item keeps the fill dock and centered text
                // that CustomRenderer relies on.
                item.AutoSize = false;
                item.Anchor = AnchorStyles.None;
            }
        }

        // The icon is visible at once and shows the disconnected state until ChangeIcon is first
        // called.
        NotifyIcon = new NotifyIcon
        {
            Visible = true,
            Icon = _icon_disconn,
            Text = Resources.app_name,
            ContextMenuStrip = menu
        }.AddTo(_disposables);

        // WPF の NotifyIcon.ContextMenu にはリッチなコントロールを登録できてしまわくない気持ち悪さを感じる
        // それを解消するため、NotifyIconの右クリックイベントで表示するコンテキストメニューには WinForm の ContextMenuStrip を利用している
        // ContextMenuStripの表示処理は「プライベートメンバ（外から参照できないフィールド）」に限定されているため
        // リフレクションを使って無理やり実行
        System.Reflection.MethodInfo dynMethod =
            typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) ?? throw new Exception();

        // 左クリックイベント購読
        NotifyIcon.MouseClick += (_, e) =>
        {
            // Only the left button is handled here, because NotifyIcon already opens its
            // ContextMenuStrip on a right click.
            if (e.Button is MouseButtons.Left)
            {
                dynMethod.Invoke(NotifyIcon, null);
            }
        };

        // A double click also fires the single-click handler first, so the menu it opened is
        // closed before Show is raised.
        NotifyIcon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button is MouseButtons.Left)
            {
                // ContextMenuを表示しなくする
                menu.Hide();

                // ポリシーが処理最中でも開けるようにする
                ShowExec(null, e);
            }
        };

        // Visibility is changed on the UI dispatcher because the policy value may change on
        // another thread.
        observablePolicyStatus.UseForceVpn.ObserveOnUIDispatcher().Subscribe(value =>
        {
            // Force VPNの場合は終了メニューを非表示
            exitButton.Visible = !value;
        })
        .AddTo(_disposables);
    }

    public NotifyIcon NotifyIcon { get; }

    public event EventHandler Show;

    public event EventHandler Close;

    private void ShowExec(object sender, EventArgs e)
    {
        this.Show(sender, e);
    }

    private void CloseExec(object sender, EventArgs e)
    {
        this.Close(sender, e);
    }

    public void ChangeIcon(ALTEVEL.Core.Enums.ConnectionStatus status)
    {
        // Any status other than Connected, including unknown values, shows the disconnected icon.
        NotifyIcon.Icon = status switch
        {
            Core.Enums.ConnectionStatus.Connected => _icon_conn,
            _ => _icon_disconn,
        };
    }

    public void Dispose()
    {
        this._disposables.Dispose();
    }

    // ホバー時に領域ハイライト（角丸表示）になるのを解消する（customrendererを登録しなければならない）
    private sealed class CustomRenderer : ToolStripProfessionalRenderer
    {
        // ホバー時に領域ハイライト（角丸表示）になるのを解消する
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Only items in the drop-down are adjusted; the text box shrinks to the item size
            // minus 12 wide and 4 high, so a 100 by 40 item draws its text centered in 88 by 36.
            if (e.Item.IsOnDropDown)
            {
                var rct = e.TextRectangle;
                rct.Height = e.Item.Height - 4;
                rct.Width = e.Item.Width - 12;
                e.TextRectangle = rct;
                e.TextFormat |= TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
            }

            base.OnRenderItemText(e);
        }
    }
}
