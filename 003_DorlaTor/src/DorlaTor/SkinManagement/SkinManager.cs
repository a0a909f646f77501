/*
 * Provides one shared instance, created by the static constructor, whose two display names are
 * fixed strings set in the private constructor. Init does nothing; calling it only forces type
 * initialization if that has not happened yet.
 */
namespace DorlaTor.SkinManagement
{
    public class SkinManager
    {
        /// <summary>
        /// Creates an instance of type <see cref="SkinManager"/>.
        /// </summary>
        private SkinManager()
        {
            this.AppDispNameShort = "DorlaTor";
            this.AppNameLong = "DorlaTor for Windows";
        }

        public static void Init()
        {
        }

        private static readonly SkinManager defaultMgr;

        static SkinManager()
        {
            defaultMgr = new SkinManager();
        }

        public static SkinManager Default => SkinManager.defaultMgr;

        public string AppDispNameShort { get; private set; }

        public string AppNameLong { get; private set; }
    }
}
