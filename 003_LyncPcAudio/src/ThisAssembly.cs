/// <summary>
/// Holds git build facts as string constants: branch, short and full commit hash, commit count,
/// tag, base tag, and major, minor and patch parts. It also holds a dirty-tree flag, a version
/// source and an empty label, grouped by nested classes.
/// </summary>
internal class ThisAssembly {
    public class Git {
        public const string Branch = "master";
        public const string Commit = "af693d2";
        public const string Sha = "af693d2a7f10b5ae86d1bce5ba8d61fec110de35";
        public const string Commits = "0";
        public const string Tag = "v2.0.10";
        public const string BaseTag = "v2.0.10";
        public const bool IsDirty = false;
        public class BaseVersion {
            public const string Major = "2";
            public const string Minor = "0";
            public const string Patch = "10";
        }
        public class SemVer {
            public const string Source = "Tag";
            public const string Major = "2";
            public const string Minor = "0";
            public const string Patch = "10";
            public const string Label = "";
            public const string DashLabel = "";
        }
    }
}
