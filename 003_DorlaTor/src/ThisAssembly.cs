/// <summary>
/// Constants describing the build's source-control state: branch, commit, dirty flag, tag and
/// version parts. The values agree with each other: Tag joins BaseTag, the 20 Commits and the short
/// Commit, and SemVer Patch 22 equals BaseVersion Patch 2 plus those 20 commits.
/// </summary>
class ThisAssembly
{
    public class Git 
    {
        public const bool IsDirty = false;
        public const string IsDirtyString = "false";
        public const string Branch = "pipelines/46450";
        public const string Commit = "d46c458";
        public const string Sha = "d46c45814bbfecbaee8e45422375b2becfa05a4e";
        public const string Commits = "20";
        public const string Tag = "5.0.2-20-gd46c458";
        public const string BaseTag = "5.0.2";

        public class BaseVersion
        {
            public const string Major = "5";
            public const string Minor = "0";
            public const string Patch = "2";
        }

        public class SemVer
        {
            public const string Major = "5";
            public const string Minor = "0";
            public const string Patch = "22";
            public const string Label = "";
            public const string DashLabel = "";
            public const string Source = "Tag";
        }
    }
}
