/*
 * Exposes a static integer version field on an otherwise empty class.
 */
namespace BelroZa
{
    public class PluginInfo
    {
        public PluginInfo()
        {
        }
        public static int version = 100000001;
    }
}
