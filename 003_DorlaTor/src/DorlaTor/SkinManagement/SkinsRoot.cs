/*
 * Plain data holder for skin settings; IsWhitelabel is nullable, so it can be left unset.
 */
namespace DorlaTor.SkinManagement
{
    public class SkinsRoot
    {
        public string AppNameShort { get; set; }
        public string AppNameLong { get; set; }
        public string ParseAppId { get; set; }
        public string ParseClientKey { get; set; }
        public bool? IsWhitelabel { get; set; }
    }

}
