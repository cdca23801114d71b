/*
 * Borderless traffic-details window that is dragged by a left press on its title area and closed
 * by its own button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SslVpnClient.Mac.Views;

/// <summary>
/// 流量详情:自定义无边框窗口(Decorations=None),把圆角方框嵌进自己的
/// 表面里,关闭由自带的关闭按钮完成,不依赖系统装饰。
/// </summary>
public partial class TrafficWindow : Window
{
    public TrafficWindow()
    {
        InitializeComponent();
    }

    /// <summary>标题栏按住拖动窗口(按钮自己会吃掉点击,不会误拖)。</summary>
    private void OnDragMove(object? sender, PointerPressedEventArgs e)
    {
        // Right or middle presses are ignored, so only a left press starts a window move.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
