/*
 * A tips window whose OK, Cancel and clickable F3, F4 and F5 labels forward to DeputyServer and to
 * CVGUI's clear and show-all calls. Its title bar drags the window.
 */
using ServerPlugins;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace WpfGui
{
    /// <summary>
    /// CVTips.xaml 的交互逻辑
    /// </summary>
    public partial class CVTips : Window
    {
        public CVTips()
        {
            InitializeComponent();
        }

        void _buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Outside CV_WAITING, OK forwards a zero-argument click; while waiting, it quits with
            // code 1.
            if (CVPorts.Status != CV_STATUS.CV_WAITING)
            {
                DeputyServer.Instance.OnClick(0, 0, 0, 0);
            }
            else
            {
                DeputyServer.Instance.QuitDirectly(1, null);
            }
        }

        void _buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel clears the selection first and then quits the same way OK does while waiting.
            CVGUI.clearSelected();
            DeputyServer.Instance.QuitDirectly(1, null);
        }

        private void textF4_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CVGUI.showAll();
        }

        private void textF5_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CVGUI.clearBind();
        }

        private void textF3_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CVGUI.clearSelected();
        }

        private void _titleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }

}
