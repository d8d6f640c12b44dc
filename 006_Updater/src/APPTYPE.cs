/*
 * Application kinds as explicit integer codes; UnknownApp is zero, so it is the enum's default
 * value.
 */
using System;

namespace Updater
{
    public enum APPTYPE
    {
        UnknownApp = 0x00,
        MainWindow = 0x01,   // 有标题栏窗口
        OtherWindow = 0x02,   // 有窗口
        Service =0x03,
        Explorer = 0x04,
        Console = 0x05,
        Critical = 0x3e8,  // 1000
    }
}
