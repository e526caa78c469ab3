/*
 * ShowIfRequired returns at once without using its folder or owner arguments.
 */
using System.Windows.Forms;
namespace ZenneRia
{
    internal static class W6105EditionNotice
    {
        internal static void ShowIfRequired(string dataSubfolder, IWin32Window owner)
        {
        }
    }
}
