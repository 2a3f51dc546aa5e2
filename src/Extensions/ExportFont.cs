using Xamarin.Forms;

namespace BRAVOVIO.Extensions
{
    /// <summary>
    /// Declares no members, so it holds no font data or behavior.
    /// </summary>
    public class ExportFont
    {
    }
}
