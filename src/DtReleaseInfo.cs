/// <summary>
/// Holds build identity constants: release tag, commit hash and UTC build time.
/// </summary>
public static class DtReleaseInfo {
    public const string Version = "v0.1.19";
    public const string Commit = "6e20aa2";
    public const string BuiltUtc = "2026-11-20T16:58:51Z";
}
