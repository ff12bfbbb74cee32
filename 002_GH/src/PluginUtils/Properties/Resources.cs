/*
 * Each icon is a 24 by 24 bitmap created once, when the class is first used. Every read returns
 * that same shared instance, so callers must not dispose it.
 */
using System.Drawing;

namespace PluginUtils.Properties
{
    // Blank placeholder icons.
    public static class Resources
    {
        public static Bitmap activate_ultimate_final { get; } = new Bitmap(24, 24);
        public static Bitmap deconstruct_plan_ultimate_final { get; } = new Bitmap(24, 24);
        public static Bitmap deconstruct_room_ultimate_final { get; } = new Bitmap(24, 24);
        public static Bitmap dimensional_filter_ultimate_final { get; } = new Bitmap(24, 24);
        public static Bitmap fit_settings_final { get; } = new Bitmap(24, 24);
        public static Bitmap fit_ultimate_final { get; } = new Bitmap(24, 24);
        public static Bitmap generate_ultimate_final { get; } = new Bitmap(24, 24);
    }
}
