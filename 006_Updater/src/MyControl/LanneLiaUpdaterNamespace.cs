// FmUpdate.cs imports this namespace; nothing it uses lives here.
namespace LanneLiaUpdater.MyControl { }
