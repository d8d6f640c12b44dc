// Utility.cs names this namespace but uses none of its types.
namespace Automation
{
}
