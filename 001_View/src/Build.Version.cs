/// <summary>
/// Compile-time constants for the source-control state the assembly was built from: branch, commit
/// hash, a clean working tree, zero commits past the tag, and the tag whose three parts form both
/// the base and the semantic version. There is no pre-release label, and the tag is the version
/// source.
/// </summary>
class ThisAssembly
{

    public class Git
    {
        public const bool IsDirty = false;
        public const string Branch = "master";
        public const string Commit = "af693d2";
        public const string Sha = "af693d2a7f10b5ae86d1bce5ba8d61fec110de35";
        public const string Commits = "0";
        public const string Tag = "v2.0.10";
        public const string BaseTag = "v2.0.10";
        public class BaseVersion
        {
            public const string Major = "2";
            public const string Minor = "0";
            public const string Patch = "10";

        }

        public class SemVer
        {
            public const string Major = "2";
            public const string Minor = "0";
            public const string Patch = "10";
            public const string Label = "";
            public const string DashLabel = "";

            public const string Source = "Tag";
        }
    }

}
