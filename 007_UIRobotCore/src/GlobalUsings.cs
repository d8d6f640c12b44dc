// DesktopUtils and PluginDotNetModule (namespace ServerPlugins) are compiled into this part too:
// there they find this part's User32, Common and PluginModule, and this part's code finds them.
global using UIRobotCore;
global using ServerPlugins;
global using static UIRobotCore.User32;
