using System.Reflection;
using System.Windows.Forms;

namespace ZenneRia
{
    /// <summary>
    /// Reads Control.DeviceDpi where the runtime has it (.NET Framework 4.7 and later). Mono's
    /// Windows Forms lacks the property, and a method that names it fails as a whole there, so
    /// the value is read by reflection and 0 stands for "unknown"; every caller then falls back.
    /// </summary>
    internal static class W2309DeviceDpiCompat
    {
        private static readonly PropertyInfo DeviceDpiProperty = typeof(Control).GetProperty("DeviceDpi");

        internal static int DeviceDpiOrZero(this Control control)
        {
            return DeviceDpiProperty == null || control == null ? 0 : (int)DeviceDpiProperty.GetValue(control, null);
        }
    }
}
